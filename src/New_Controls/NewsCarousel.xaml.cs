/*
 * Shows a rotating news panel: once loaded it downloads a JSON article list, shows one article at
 * a time with a title, description, kicker and image, and opens the article's link on click.
 * _currentIndex is the shared state that ShowCurrentNews, UpdateDots and the click handler all
 * read, and the dot handlers and the timer tick change it. The dot indicators are only built when
 * there is more than one article, and the timer then advances the index every ten seconds. Picking
 * a dot jumps to that article and restarts the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Drasavex.New_Controls
{
    public partial class NewsCarousel : UserControl
    {
        /// <summary>
        /// One article as read from the feed; any field may be null when the JSON lacks it.
        /// </summary>
        public class NewsItem
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public string Url { get; set; }
            public string Image { get; set; }
            public string Kicker { get; set; }
        }

        private List<NewsItem> _newsItems;
        /// <summary>
        /// Index into _newsItems of the article on screen; it is also the position of the active
        /// dot in _dots.
        /// </summary>
        private int _currentIndex = 0;
        private DispatcherTimer _autoTimer;
        private const string DefaultNewsImage = "pack://application:,,,/norrivo;component/Assets/grandfantasia/media_autumn_party.jpg";
        private FontFamily _mornFont = new FontFamily("/norrivo;component/Assets/Fonts/#Morn");
        private SolidColorBrush _dotActiveBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2FBF8A"));
        private SolidColorBrush _dotInactiveBrush = new SolidColorBrush(Color.FromArgb(110, 47, 191, 138));
        /// <summary>
        /// Holds one dot per article in the same order as _newsItems, or none when there are fewer
        /// than two articles.
        /// </summary>
        private List<Ellipse> _dots = new List<Ellipse>();

        public NewsCarousel()
        {
            InitializeComponent();

            _newsItems = new List<NewsItem>();

            _autoTimer = new DispatcherTimer();
            _autoTimer.Interval = TimeSpan.FromSeconds(10);
            _autoTimer.Tick += AutoTimer_Tick;

            // The download waits for Loaded, not the constructor, so it runs only once the control
            // is in the visual tree.
            this.Loaded += NewsCarousel_Loaded;
            this.Unloaded += NewsCarousel_Unloaded;
        }

        private void NewsCarousel_Unloaded(object sender, RoutedEventArgs e)
        {
            _autoTimer.Stop();
        }

        /// <summary>
        /// The order matters: the list must be filled before dots are built and the first article
        /// shown. With no articles ShowCurrentNews returns early, so the placeholder text set here
        /// is what the user sees.
        /// </summary>
        private async void NewsCarousel_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeNews();
            CreateDots();
            ShowCurrentNews();

            if (_newsItems.Count == 0)
            {
                NewsTitle.Text = "No news right now.";
                NewsDescription.Visibility = Visibility.Collapsed;
            }
            else if (_newsItems.Count > 1)
            {
                _autoTimer.Start();
            }
        }

        /// <summary>
        /// Expects a JSON object with an articles array whose entries carry title, description,
        /// url, image and kicker. Any failure, such as a network error, bad JSON or a missing
        /// articles member, lands in the catch and leaves the list empty, even if some entries were
        /// already added.
        /// </summary>
        private async Task InitializeNews()
        {
            try
            {
                string json;
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    json = await client.DownloadStringTaskAsync(Properties.Settings.Default.newsArticleUrl);
                }

                dynamic news = JsonConvert.DeserializeObject(json);

                _newsItems.Clear();
                // The fields are bound at run time through dynamic, so a missing property shows up
                // as null.
                foreach (var article in news.articles)
                {
                    _newsItems.Add(new NewsItem
                    {
                        Title = article.title,
                        Description = article.description,
                        Url = article.url,
                        Image = article.image,
                        Kicker = article.kicker
                    });
                }
            }
            catch (Exception)
            {
                LoadDefaultNews();
            }
        }

        private void LoadDefaultNews()
        {
            _newsItems.Clear();
        }

        private void CreateDots()
        {
            DotsPanel.Children.Clear();
            _dots.Clear();

            // A single article needs no navigation, so zero or one items leave the panel empty.
            if (_newsItems.Count <= 1)
            {
                return;
            }

            for (int i = 0; i < _newsItems.Count; i++)
            {
                var dot = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Fill = i == 0 ? _dotActiveBrush : _dotInactiveBrush,
                    Margin = new Thickness(5, 0, 0, 0),
                    Cursor = Cursors.Hand
                };

                // Copies the loop variable so each handler keeps its own position; the lambdas
                // would otherwise all share i, which ends equal to the count.
                int index = i;
                dot.MouseLeftButtonDown += (s, e) =>
                {
                    // Marks the press handled so it does not bubble further up the element tree.
                    e.Handled = true;
                    _currentIndex = index;
                    ShowCurrentNews();
                    UpdateDots();
                    RestartTimer();
                };

                DotsPanel.Children.Add(dot);
                _dots.Add(dot);
            }
        }

        private void ShowCurrentNews()
        {
            if (_newsItems.Count == 0) return;
            var currentNews = _newsItems[_currentIndex];

            // Falls back to NEWS when the feed gives no kicker.
            NewsKicker.Text = string.IsNullOrWhiteSpace(currentNews.Kicker)
                ? "NEWS"
                : currentNews.Kicker.ToUpperInvariant();
            NewsTitle.Text = currentNews.Title;
            NewsDescription.Text = currentNews.Description;
            NewsDescription.Visibility = string.IsNullOrWhiteSpace(currentNews.Description)
                ? Visibility.Collapsed
                : Visibility.Visible;
            try
            {
                NewsImage.ImageSource = string.IsNullOrWhiteSpace(currentNews.Image)
                    ? new BitmapImage(new Uri(DefaultNewsImage))
                    : new BitmapImage(new Uri(currentNews.Image, UriKind.Absolute));
            }
            catch
            {
                NewsImage.ImageSource = new BitmapImage(new Uri(DefaultNewsImage));
            }
        }

        private void ClickableArea_Click(object sender, MouseButtonEventArgs e)
        {
            if (_newsItems.Count > 0)
            {
                OpenNewsUrl(_newsItems[_currentIndex].Url);
            }
        }

        private void OpenNewsUrl(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                Uri uri;
                // Only absolute http and https links are launched; anything else is ignored
                // without a message.
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    return;
                }

                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = uri.AbsoluteUri,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not open URL: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void UpdateDots()
        {
            for (int i = 0; i < _dots.Count; i++)
            {
                _dots[i].Fill = i == _currentIndex ? _dotActiveBrush : _dotInactiveBrush;
            }
        }

        private void AutoTimer_Tick(object sender, EventArgs e)
        {
            if (_newsItems.Count == 0)
            {
                _autoTimer.Stop();
                return;
            }

            // Wraps around at the end: with 3 articles, index 2 becomes (2 + 1) % 3 = 0.
            _currentIndex = (_currentIndex + 1) % _newsItems.Count;
            ShowCurrentNews();
            UpdateDots();
        }

        /// <summary>
        /// Stopping and starting resets the countdown, so an article picked by hand stays up for a
        /// full interval before the next tick.
        /// </summary>
        private void RestartTimer()
        {
            _autoTimer.Stop();
            _autoTimer.Start();
        }
    }
}
