/*
 * Holds the main window's shared look-up data and a set of standalone network probes. The static
 * brushes, tab title table, top-up amounts and lazily loaded tray and badge images are shared by
 * every instance and created once. Each probe is an independent static async method that returns a
 * ready-to-display Russian status string instead of throwing: every failure is caught and turned
 * into text, usually carrying the exception type name. The probes share no state, so they can be
 * awaited in any order or together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using H.NotifyIcon;
using ServiceLib;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace v2rayN.Views
{
    public partial class MidnightMainWindow : Window
    {
        // Кэшированные кисти — чтобы не аллоцировать кисть при каждом обновлении строки.
        private static readonly SolidColorBrush BrushAcid = new(Color.FromRgb(0x3F, 0xA7, 0xFF)); // #3FA7FF
        private static readonly SolidColorBrush BrushOrange = new(Color.FromRgb(0xFF, 0x9F, 0x43)); // #FF9F43
        private static readonly SolidColorBrush BrushDisabled = new(Color.FromRgb(0xB8, 0xC0, 0xCF)); // #B8C0CF
        private static readonly SolidColorBrush BrushText2 = new(Color.FromRgb(0x6F, 0x7A, 0x8A)); // #6F7A8A
        private static readonly SolidColorBrush BrushGreen = new(Color.FromRgb(0x5E, 0xE0, 0xA4)); // #5EE0A4
        private static readonly SolidColorBrush BrushYellow = new(Color.FromRgb(0xFF, 0xCC, 0x66)); // #FFCC66
        private static readonly SolidColorBrush BrushRed = new(Color.FromRgb(0xEF, 0x53, 0x50));   // #EF5350

        // Шрифт с эмодзи-глифами и запасными шрифтами
        private static readonly FontFamily EmojiFont = new("Segoe UI Emoji, Segoe UI Variable Text, Segoe UI");

        /// <summary>
        /// Keyed by a short tab identifier; each value supplies the header title and the subtitle
        /// line shown for that tab.
        /// </summary>
        private static readonly Dictionary<string, (string Title, string Subtitle)> TabHeaders = new()
        {
            ["vpn"] = ("Подключение", "Одна кнопка — и трафик идёт через выбранный сервер"),
            ["account"] = ("Аккаунт", "Подписка, баланс и способы входа"),
            ["topup"] = ("Пополнить", "Деньги зачисляются на баланс сразу после оплаты"),
            ["promo"] = ("Промокоды", "Активируйте код — бонус придёт на баланс"),
            ["devices"] = ("Устройства", "Отвязка освобождает слот сразу"),
            ["referral"] = ("Рефералы", "20% с каждого платежа приглашённого"),
            ["history"] = ("История", "Платежи и начисления по дням"),
            ["support"] = ("Поддержка", "Отвечаем в рабочее время, обычно в течение часа"),
            ["faq"] = ("Вопросы", "Короткие ответы на частые вопросы"),
            ["about"] = ("О приложении", "Версия, обновления и правовые документы")
        };

        // Быстрые суммы пополнения.
        private static readonly int[] TopupAmounts = { 200, 500, 1000, 2000 };

        // Иконки состояния трея и бейджи, загружаются лениво при первом обращении.
        private static readonly Lazy<ImageSource?> TrayOffImg = new(() => LoadStateImage("TrayOff.ico"));
        private static readonly Lazy<ImageSource?> TrayOnImg = new(() => LoadStateImage("TrayOn.ico"));

        /// <summary>
        /// Only the on and connecting badges exist here, so there is no off-state badge image to
        /// load.
        /// </summary>
        private static readonly Lazy<ImageSource?> BadgeOnImg = new(() => LoadStateImage("BadgeOn.png"));
        private static readonly Lazy<ImageSource?> TrayConnectingImg =
            new(() => LoadStateImage("TrayConnecting.ico"));
        private static readonly Lazy<ImageSource?> BadgeConnectingImg =
            new(() => LoadStateImage("BadgeConnecting.png"));

        /// <summary>Имя + адрес + порт вместе: одинаковое имя бывает на разных адресах.</summary>
        internal static string RowKey(ProfileItem p) => $"{p.Remarks}|{p.Address}|{p.Port}";

        /// <summary>Только имя: после синка адрес сервера может смениться, а имя остаётся.</summary>
        internal static string NameKey(ProfileItem p) => p.Remarks ?? "";

        /// <summary>Выбранная нода — сравнение по IndexId, а не по имени, иначе две записи с одним
        /// именем подсвечиваются обе сразу.</summary>
        private bool IsProfileSelected(ProfileItem p) => p.IndexId == _selectedIndexId;

        /// <summary>Активная нода — та же проверка по IndexId.</summary>
        private bool IsProfileActive(ProfileItem p) => p.IndexId == _selectedIndexId;

        // ── Диагностика сети ────────────────────────────

        /// <summary>HTTP-зонд: код ответа и время, либо «НЕ ОТКРЫЛСЯ» с типом ошибки.</summary>
        internal static async Task<string> ProbeUrlAsync(string url)
        {
            // Started outside the try so that the failure message can also report how long it took
            // before the request gave up.
            var sw = Stopwatch.StartNew();
            try
            {
                // A new client is made per call and disposed at the end; the 15-second timeout
                // surfaces as an exception, which lands in the failure branch.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // ResponseHeadersRead returns as soon as headers arrive, so the time measures
                // reaching the server rather than downloading the body. GetAsync does not throw on
                // error statuses, so a 404 or 500 still counts as opened and shows its numeric
                // code.
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                return $"{(int)response.StatusCode} за {sw.ElapsedMilliseconds} мс";
            }
            catch (Exception e)
            {
                return $"НЕ ОТКРЫЛСЯ ({e.GetType().Name}) за {sw.ElapsedMilliseconds} мс";
            }
        }

        /// <summary>Скорость загрузки: качаем файл до 12 с или до конца, результат в Мбит/с.</summary>
        internal static async Task<string> MeasureSpeedAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
                // Started before the request, so connection setup and header wait are included in
                // the rate and lower it slightly.
                var sw = Stopwatch.StartNew();
                using var response = await http.GetAsync(
                    "https://sub.provider.example/dl/app.apk", HttpCompletionOption.ResponseHeadersRead);
                await using var stream = await response.Content.ReadAsStreamAsync();
                var buffer = new byte[81920];
                long total = 0;
                int read;
                // The time limit is checked only before each read, so the last read may end a
                // little after 12 seconds; the loop also stops early at end of stream.
                while (sw.Elapsed < TimeSpan.FromSeconds(12) &&
                       (read = await stream.ReadAsync(buffer)) > 0)
                    total = checked(total + read);
                sw.Stop();
                // Bytes times 8 over seconds over one million gives megabits per second. Example:
                // 30,000,000 bytes in 12 s is 240,000,000 bits / 12 / 1e6 = 20.0 Mbit/s. If
                // nothing is read, the result is 0.0.
                var mbps = total * 8.0 / sw.Elapsed.TotalSeconds / 1e6;
                return $"{mbps:F1} Мбит/с";
            }
            catch (Exception e)
            {
                return "не измерить (" + e.GetType().Name + ")";
            }
        }

        /// <summary>UDP-зонд: DNS-запрос к 1.1.1.1; ответ в течение 5 с означает, что UDP проходит.</summary>
        internal static async Task<string> UdpProbeAsync()
        {
            try
            {
                using var udp = new UdpClient();
                // This socket timeout governs synchronous receives; the asynchronous receive below
                // is bounded by the WhenAny race with a 5-second delay instead.
                udp.Client.ReceiveTimeout = 5000;
                var query = new byte[] { 0x12, 0x34, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00,
                    0x00, 0x00, 0x07, 0x65, 0x78, 0x61, 0x6d, 0x70, 0x6c, 0x65, 0x03, 0x63, 0x6f, 0x6d,
                    0x00, 0x00, 0x01, 0x00, 0x01 };
                // Timing starts just before sending, so the reported time is the round trip of one
                // query.
                var sw = Stopwatch.StartNew();
                await udp.SendAsync(query, query.Length, "1.1.1.1", 53);
                var receive = udp.ReceiveAsync();
                // On timeout the pending receive is left unfinished and the client is disposed
                // when the method returns.
                if (await Task.WhenAny(receive, Task.Delay(5000)) != receive)
                    return "НЕ ХОДИТ (нет ответа за 5 с)";
                var result = await receive;
                // Only the reply length is reported; its contents are not parsed, so any datagram
                // back counts as UDP working.
                return $"работает, ответ {result.Buffer.Length} байт за {sw.ElapsedMilliseconds} мс";
            }
            catch (Exception e)
            {
                return "НЕ ХОДИТ (" + e.GetType().Name + ")";
            }
        }

        /// <summary>Доступность сервисов: TCP-коннект к каждому, результат в мс или «—».</summary>
        internal static async Task<string> ServicesProbeAsync()
        {
            // Six fixed host and port pairs, mostly 443, with one on a game server port.
            var targets = new[]
            {
                (Name: "Minecraft", Host: "mc.hypixel.net", Port: 25565),
                (Name: "Roblox", Host: "gamejoin.roblox.com", Port: 443),
                (Name: "Riot", Host: "auth.riotgames.com", Port: 443),
                (Name: "Epic", Host: "launcher-public-service-prod06.ol.epicgames.com", Port: 443),
                (Name: "Steam", Host: "api.steampowered.com", Port: 443),
                (Name: "Discord", Host: "discord.com", Port: 443),
            };
            // Targets are tried one after another, each allowed up to 6 seconds, so if all are
            // unreachable the call can take about 36 seconds.
            var parts = new List<string>();
            foreach (var t in targets)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    using var client = new TcpClient();
                    var connect = client.ConnectAsync(t.Host, t.Port);
                    // A connect that loses the race, or finishes without leaving the client
                    // connected, is reported as a dash rather than a time.
                    if (await Task.WhenAny(connect, Task.Delay(6000)) == connect && client.Connected)
                        parts.Add($"{t.Name} {sw.ElapsedMilliseconds} мс");
                    else
                        parts.Add(t.Name + " —");
                }
                catch { parts.Add(t.Name + " —"); }
            }
            // Produces one comma-separated line with each service name followed by its connect
            // time in milliseconds or a dash.
            return string.Join(", ", parts);
        }

        /// <summary>Публичный IP по ответу api.ipify.org.</summary>
        internal static async Task<string> PublicIpAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                // Trim removes any surrounding whitespace or newline from the plain-text reply
                // before it is displayed.
                return (await http.GetStringAsync("https://api.ipify.org")).Trim();
            }
            catch
            {
                // Timeouts, network errors and error statuses all collapse into the same
                // no-response text.
                return "нет ответа";
            }
        }
    }
}
