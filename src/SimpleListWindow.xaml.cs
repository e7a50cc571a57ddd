/*
 * Base window for a titled, vertical card list: subclasses set the title, add elements to
 * Container and call SetEmpty to show or hide a message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace v2rayN.Views;

/// <summary>
/// Reusable card-list window.
/// </summary>
public partial class SimpleListWindow : Window
{
    public SimpleListWindow()
    {
        InitializeComponent();
        Common.DarkTitleBar.RoundCorners(this);
    }

    public void SetTitle(string title)
    {
        Title = title;
        tvTitle.Text = title;
    }

    public void SetEmpty(string msg)
    {
        // A null or empty message hides the label instead of showing blank text.
        if (string.IsNullOrEmpty(msg))
        {
            lblEmpty.Visibility = Visibility.Collapsed;
            return;
        }
        lblEmpty.Text = msg;
        lblEmpty.Visibility = Visibility.Visible;
    }

    public StackPanel Container => container;

    private void OnCloseClick(object sender, MouseButtonEventArgs e) => Close();
}
