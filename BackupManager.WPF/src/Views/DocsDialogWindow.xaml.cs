using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BackupManager.WPF.Views;

/// <summary>
/// Read-only list of documentation articles. Each row opens the article on the website.
/// </summary>
public partial class DocsDialogWindow : Window
{
    /// <summary>
    /// Builds one button per item at construction, so the list is fixed for the window's lifetime.
    /// An empty list gives an empty panel.
    /// </summary>
    public DocsDialogWindow(IReadOnlyList<DocsItem> items)
    {
        InitializeComponent();

        var list = new StackPanel();
        foreach (var item in items)
        {
            var button = new Button { Style = (Style)Resources["ArticleItem"] };

            var grid = new Grid();
            // The 64-pixel column matches the 64x64 cover border. It is reserved even when no
            // cover loads, so titles line up across rows.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cover = TryCreateCover(item.CoverImageUrl);
            if (cover != null)
            {
                Grid.SetColumn(cover, 0);
                grid.Children.Add(cover);
            }

            // The 12-pixel gap only applies when a cover sits beside the text.
            var textPanel = new StackPanel
            {
                Margin = new Thickness(cover == null ? 0 : 12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(textPanel, 1);

            textPanel.Children.Add(new TextBlock
            {
                Text = item.Title,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
            });

            // Null or whitespace excerpts produce no second line at all.
            if (!string.IsNullOrWhiteSpace(item.Excerpt))
            {
                textPanel.Children.Add(new TextBlock
                {
                    Text = item.Excerpt,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0),
                    MaxHeight = 48,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                });
            }

            grid.Children.Add(textPanel);
            button.Content = grid;
            button.Click += (_, _) => OpenArticle(item);
            list.Children.Add(button);
        }

        ItemsHost.Content = list;
    }

    /// <summary>
    /// Remote article cover from the website. Any failure (no/blocked
    /// network, unreachable URL) silently falls back to a text-only row.
    /// </summary>
    private static FrameworkElement? TryCreateCover(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        try
        {
            // Relative or malformed URLs give a text-only row rather than an exception.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return null;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at 128 pixels is twice the 64-pixel display width. This keeps the image
            // sharp at 200% scaling without decoding the full-size image.
            bitmap.DecodePixelWidth = 128;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and shareable across threads. A remote image
            // still downloading cannot be frozen and is shown as it arrives. Any exception up to
            // here is swallowed below and yields no cover.
            if (bitmap.CanFreeze) bitmap.Freeze();

            return new Border
            {
                Width = 64,
                Height = 64,
                CornerRadius = new CornerRadius(10),
                Child = new Image
                {
                    Source = bitmap,
                    Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
        }
        catch
        {
            return null;
        }
    }

    private static void OpenArticle(DocsItem item)
    {
        // Escaping keeps the slug as one path segment. For example, "a b/c" becomes "a%20b%2Fc".
        var url = "https://docs.example/blog/" + Uri.EscapeDataString(item.Slug);
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser. Without it,
            // the URL is treated as an executable name and the start fails.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // Shell open failed; nothing else to do from a read-only list.
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1)
        {
            DragMove();
        }
    }
}

/// <summary>A docs/article row: title plus public URL slug.</summary>
public sealed record DocsItem(string Title, string Slug, string Excerpt, string CoverImageUrl);
