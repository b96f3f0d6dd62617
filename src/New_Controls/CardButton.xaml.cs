/*
 * Code-behind for a clickable server card that shows a title, an online badge and one line
 * combining the player count with uptime or a launch countdown. Dependency property callbacks feed
 * a few update routines: UpdateServerInfo rebuilds the ServerInfo text, UpdateDisplayStatus
 * chooses between the manual OnlineStatus and the polled ActualOnlineStatus, and
 * UpdateVisualsForFullBackground switches layouts. Two one-minute DispatcherTimers run while the
 * card is loaded. One refreshes the text, and the other polls the server through JSONLib when
 * status is Automatic or AutoUpdatePlayerCount is on. Hover and selection share the same colour
 * and scale animations, and full-background mode skips all of them.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Drasavex.Classes;

namespace Drasavex.New_Controls
{
    public partial class CardButton : Button
    {
        // DependencyProperties

        public static readonly DependencyProperty ServerApiTypeProperty =
            DependencyProperty.Register("ServerApiType", typeof(string), typeof(CardButton),
                new PropertyMetadata("server_live_status"));

        /// <summary>
        /// Key passed to both JSONLib requests in CheckServerStatus to choose which server is
        /// queried; it is read at request time, so a change takes effect on the next poll.
        /// </summary>
        public string ServerApiType
        {
            get { return (string)GetValue(ServerApiTypeProperty); }
            set { SetValue(ServerApiTypeProperty, value); }
        }

        // DependencyProperty for tracking selection state
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(CardButton),
                new PropertyMetadata(false, OnIsSelectedChanged));

        /// <summary>
        /// While selected, the card keeps the hover colours and 3% scale regardless of the mouse;
        /// the change callback reapplies the visuals immediately.
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Fires on every change, loaded or not, and does nothing in full-background mode because
        /// UpdateSelectedState returns early there.
        /// </summary>
        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CardButton card)
            {
                // Update visuals when selection state changes
                card.UpdateSelectedState();
            }
        }

        /// <summary>
        /// Switches between the image-only layout and the gradient layout with a faint image; the
        /// callback defers the switch when the card is not yet loaded.
        /// </summary>
        public static readonly DependencyProperty IsFullBackgroundProperty =
            DependencyProperty.Register("IsFullBackground", typeof(bool), typeof(CardButton),
                new PropertyMetadata(false, OnIsFullBackgroundChanged));

        public bool IsFullBackground
        {
            get { return (bool)GetValue(IsFullBackgroundProperty); }
            set { SetValue(IsFullBackgroundProperty, value); }
        }

        private static void OnIsFullBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CardButton cb)
            {
                // Values set from XAML arrive before Loaded, so the layout switch is queued at
                // Loaded priority; CardButton_Loaded also applies it again at the end.
                if (!cb.IsLoaded)
                {
                    cb.Dispatcher.BeginInvoke(new Action(cb.UpdateVisualsForFullBackground), DispatcherPriority.Loaded);
                    return;
                }

                cb.UpdateVisualsForFullBackground();
            }
        }

        /// <summary>
        /// Read-only to callers: only CheckServerStatus writes PlayerCount, on the dispatcher,
        /// after a successful player-count fetch. The default is 0.
        /// </summary>
        private static readonly DependencyPropertyKey PlayerCountPropertyKey =
            DependencyProperty.RegisterReadOnly("PlayerCount", typeof(int), typeof(CardButton),
                new PropertyMetadata(0, OnPlayerCountChanged));

        public int PlayerCount
        {
            get { return (int)GetValue(PlayerCountProperty); }
            private set { SetValue(PlayerCountPropertyKey, value); }
        }

        public static readonly DependencyProperty PlayerCountProperty = PlayerCountPropertyKey.DependencyProperty;

        /// <summary>
        /// Queues the text rebuild instead of running it inline; CheckServerStatus also calls
        /// UpdateServerInfo directly after setting the count, so one change yields two rebuilds
        /// with identical text.
        /// </summary>
        private static void OnPlayerCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CardButton card)
            {
                // Use Dispatcher to ensure we're on the UI thread
                card.Dispatcher.BeginInvoke(new Action(() =>
                {
                    card.UpdateServerInfo();
                }));
            }
        }

        /// <summary>
        /// Turns on player-count polling even when OnlineStatus is set manually; the polling itself
        /// is driven by _statusCheckTimer.
        /// </summary>
        public static readonly DependencyProperty AutoUpdatePlayerCountProperty =
            DependencyProperty.Register(
                "AutoUpdatePlayerCount",
                typeof(bool),
                typeof(CardButton),
                new PropertyMetadata(false, OnAutoUpdatePlayerCountChanged));

        public bool AutoUpdatePlayerCount
        {
            get { return (bool)GetValue(AutoUpdatePlayerCountProperty); }
            set { SetValue(AutoUpdatePlayerCountProperty, value); }
        }

        private static void OnAutoUpdatePlayerCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Ignored before Loaded, because CardButton_Loaded checks the same two flags and
            // starts polling itself. Turning the flag on, or changing it while status is
            // Automatic, runs one check now and starts the timer. The timer stops only when
            // neither reason to poll remains.
            if (d is CardButton card && card.IsLoaded)
            {
                // Only handle player count update aspect, not overriding OnlineStatus
                if ((bool)e.NewValue || card.OnlineStatus == OnlineStatus.Automatic)
                {
                    // The returned task is not awaited, so this first check finishes later on the
                    // dispatcher while the timer is already running.
                    card.CheckServerStatus();
                    card._statusCheckTimer?.Start();
                }
                else if (!(bool)e.NewValue && card.OnlineStatus != OnlineStatus.Automatic)
                {
                    card._statusCheckTimer?.Stop();
                }
            }
        }

        /// <summary>
        /// Last status reported by the server poll. It only matters when OnlineStatus is Automatic,
        /// and it reads Online until the first live-status response is handled.
        /// </summary>
        private static readonly DependencyPropertyKey ActualOnlineStatusPropertyKey =
            DependencyProperty.RegisterReadOnly(
                "ActualOnlineStatus",
                typeof(OnlineStatus),
                typeof(CardButton),
                new PropertyMetadata(OnlineStatus.Online));

        public OnlineStatus ActualOnlineStatus
        {
            get { return (OnlineStatus)GetValue(ActualOnlineStatusProperty); }
            private set { SetValue(ActualOnlineStatusPropertyKey, value); }
        }

        public static readonly DependencyProperty ActualOnlineStatusProperty = ActualOnlineStatusPropertyKey.DependencyProperty;

        /// <summary>
        /// The status the template should show: ActualOnlineStatus in Automatic mode, otherwise the
        /// manual OnlineStatus, as chosen by UpdateDisplayStatus.
        /// </summary>
        private static readonly DependencyPropertyKey DisplayOnlineStatusPropertyKey =
            DependencyProperty.RegisterReadOnly(
                "DisplayOnlineStatus",
                typeof(OnlineStatus),
                typeof(CardButton),
                new PropertyMetadata(OnlineStatus.Online));

        public OnlineStatus DisplayOnlineStatus
        {
            get { return (OnlineStatus)GetValue(DisplayOnlineStatusProperty); }
            private set { SetValue(DisplayOnlineStatusPropertyKey, value); }
        }

        public static readonly DependencyProperty DisplayOnlineStatusProperty = DisplayOnlineStatusPropertyKey.DependencyProperty;

        /// <summary>
        /// Launch time used for uptime and countdowns. The default DateTime.Now is evaluated once,
        /// when the property is registered, so every card without an explicit value shares that
        /// same instant.
        /// </summary>
        public static readonly DependencyProperty StartDateProperty =
            DependencyProperty.Register("StartDate", typeof(DateTime), typeof(CardButton),
                new PropertyMetadata(DateTime.Now, OnStartDateChanged));

        public DateTime StartDate
        {
            get { return (DateTime)GetValue(StartDateProperty); }
            set { SetValue(StartDateProperty, value); }
        }

        /// <summary>
        /// Shared by StartDate and BetaStartDate, so a change to either one rebuilds the ServerInfo
        /// text at once.
        /// </summary>
        private static void OnStartDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CardButton card)
            {
                card.UpdateServerInfo();
            }
        }

        /// <summary>
        /// DateTime.MinValue means there is no beta; UpdateServerInfo tests for exactly that value
        /// to choose between the "Opens in" text and the beta countdowns.
        /// </summary>
        public static readonly DependencyProperty BetaStartDateProperty =
            DependencyProperty.Register("BetaStartDate", typeof(DateTime), typeof(CardButton),
                new PropertyMetadata(DateTime.MinValue, OnStartDateChanged));

        public DateTime BetaStartDate
        {
            get { return (DateTime)GetValue(BetaStartDateProperty); }
            set { SetValue(BetaStartDateProperty, value); }
        }

        /// <summary>
        /// Player text used when polling is off, or in place of a negative PlayerCount; changing it
        /// rebuilds ServerInfo.
        /// </summary>
        public static readonly DependencyProperty BaseServerInfoProperty =
            DependencyProperty.Register(
                "BaseServerInfo",
                typeof(string),
                typeof(CardButton),
                new PropertyMetadata("0 players", OnBaseServerInfoChanged));

        public string BaseServerInfo
        {
            get { return (string)GetValue(BaseServerInfoProperty); }
            set { SetValue(BaseServerInfoProperty, value); }
        }

        private static void OnBaseServerInfoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CardButton card)
            {
                card.UpdateServerInfo();
            }
        }

        /// <summary>
        /// Computed text for the template. It is written only by UpdateServerInfo through
        /// BeginInvoke, either as "players • d h" or as a countdown.
        /// </summary>
        private static readonly DependencyPropertyKey ServerInfoPropertyKey =
            DependencyProperty.RegisterReadOnly(
                "ServerInfo",
                typeof(string),
                typeof(CardButton),
                new PropertyMetadata("0 players • 0 d 0 h"));

        public static readonly DependencyProperty ServerInfoProperty = ServerInfoPropertyKey.DependencyProperty;

        public string ServerInfo
        {
            get { return (string)GetValue(ServerInfoProperty); }
            private set { SetValue(ServerInfoPropertyKey, value); }
        }

        public static readonly DependencyProperty ServerTitleProperty =
            DependencyProperty.Register("ServerTitle", typeof(string), typeof(CardButton),
                new PropertyMetadata("ORIGINS"));

        public string ServerTitle
        {
            get { return (string)GetValue(ServerTitleProperty); }
            set { SetValue(ServerTitleProperty, value); }
        }

        public static readonly DependencyProperty ServerDescriptionProperty =
            DependencyProperty.Register("ServerDescription", typeof(string), typeof(CardButton),
                new PropertyMetadata("Short description of the server"));

        public string ServerDescription
        {
            get { return (string)GetValue(ServerDescriptionProperty); }
            set { SetValue(ServerDescriptionProperty, value); }
        }

        public static readonly DependencyProperty ServerIconProperty =
            DependencyProperty.Register("ServerIcon", typeof(ImageSource), typeof(CardButton), 
                new PropertyMetadata(null));

        public ImageSource ServerIcon
        {
            get { return (ImageSource)GetValue(ServerIconProperty); }
            set { SetValue(ServerIconProperty, value); }
        }

        public static readonly DependencyProperty BackgroundImageProperty =
            DependencyProperty.Register("BackgroundImage", typeof(ImageSource), typeof(CardButton), 
                new PropertyMetadata(null));

        public ImageSource BackgroundImage
        {
            get { return (ImageSource)GetValue(BackgroundImageProperty); }
            set { SetValue(BackgroundImageProperty, value); }
        }

        // Gradient variables
        public static readonly DependencyProperty NormalGradientStartColorProperty =
            DependencyProperty.Register("NormalGradientStartColor", typeof(Color), typeof(CardButton), new PropertyMetadata(Color.FromRgb(21, 52, 14)));

        /// <summary>
        /// Target colours for GradientStop1 and GradientStop2 when the card is neither hovered nor
        /// selected. They are read when each animation is built, so a change applies from the next
        /// transition.
        /// </summary>
        public Color NormalGradientStartColor
        {
            get { return (Color)GetValue(NormalGradientStartColorProperty); }
            set { SetValue(NormalGradientStartColorProperty, value); }
        }

        public static readonly DependencyProperty NormalGradientEndColorProperty =
            DependencyProperty.Register("NormalGradientEndColor", typeof(Color), typeof(CardButton), new PropertyMetadata(Color.FromRgb(0, 9, 33)));

        public Color NormalGradientEndColor
        {
            get { return (Color)GetValue(NormalGradientEndColorProperty); }
            set { SetValue(NormalGradientEndColorProperty, value); }
        }

        public static readonly DependencyProperty HoverGradientStartColorProperty =
            DependencyProperty.Register("HoverGradientStartColor", typeof(Color), typeof(CardButton), new PropertyMetadata(Color.FromRgb(48, 148, 25)));

        /// <summary>
        /// Hover and selected target for GradientStop1; it is read each time AnimateToHoverColors
        /// builds its storyboard.
        /// </summary>
        public Color HoverGradientStartColor
        {
            get { return (Color)GetValue(HoverGradientStartColorProperty); }
            set { SetValue(HoverGradientStartColorProperty, value); }
        }

        public static readonly DependencyProperty HoverGradientEndColorProperty =
            DependencyProperty.Register("HoverGradientEndColor", typeof(Color), typeof(CardButton), new PropertyMetadata(Color.FromRgb(0, 9, 33)));

        public Color HoverGradientEndColor
        {
            get { return (Color)GetValue(HoverGradientEndColorProperty); }
            set { SetValue(HoverGradientEndColorProperty, value); }
        }

        /// <summary>
        /// Manual status, or Automatic to take the status from the server poll; Automatic also
        /// enables player-count polling.
        /// </summary>
        public static readonly DependencyProperty OnlineStatusProperty =
            DependencyProperty.Register(
                "OnlineStatus",
                typeof(OnlineStatus),
                typeof(CardButton),
                new PropertyMetadata(OnlineStatus.Online, OnOnlineStatusChanged));

        public OnlineStatus OnlineStatus
        {
            get { return (OnlineStatus)GetValue(OnlineStatusProperty); }
            set { SetValue(OnlineStatusProperty, value); }
        }

        private static void OnOnlineStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Before Loaded nothing happens here, because CardButton_Loaded calls
            // UpdateDisplayStatus and starts polling itself. After load, the display refreshes
            // first, and then polling starts or stops by the same two flags that
            // AutoUpdatePlayerCount uses.
            if (d is CardButton card && card.IsLoaded)
            {
                card.UpdateDisplayStatus();

                // If this is now automatic, we need to update our check status and timers
                if ((OnlineStatus)e.NewValue == OnlineStatus.Automatic || card.AutoUpdatePlayerCount)
                {
                    card.CheckServerStatus();
                    card._statusCheckTimer?.Start();
                }
                else if ((OnlineStatus)e.NewValue != OnlineStatus.Automatic && !card.AutoUpdatePlayerCount)
                {
                    card._statusCheckTimer?.Stop();
                }
            }
        }


        /// <summary>
        /// Rebuilds the uptime text every minute between Loaded and Unloaded, so "d h" values
        /// advance without any property change.
        /// </summary>
        private DispatcherTimer _updateTimer;
        /// <summary>
        /// Recorded in CardButton_Loaded from Height, else ActualHeight, else 153; full-background
        /// mode forces it back to 153.
        /// </summary>
        private double _originalHeight = 153; // Default height, will be set in Loaded event

        /// <summary>
        /// Polls the server every minute. It is started only on load or by the two flag callbacks
        /// when the card is loaded, and stopped on Unloaded.
        /// </summary>
        private DispatcherTimer _statusCheckTimer;

        public CardButton()
        {

            InitializeComponent();


            // Initialize timer
            _updateTimer = new DispatcherTimer();
            _updateTimer.Interval = TimeSpan.FromMinutes(1);
            _updateTimer.Tick += (s, e) => UpdateServerInfo();

            _statusCheckTimer = new DispatcherTimer();
            _statusCheckTimer.Interval = TimeSpan.FromMinutes(1);
            // The async lambda makes the Tick handler async void; failures inside
            // CheckServerStatus's try block are swallowed there, so a failed poll simply waits for
            // the next tick.
            _statusCheckTimer.Tick += async (s, e) => await CheckServerStatus();

            // Register events
            this.Loaded += CardButton_Loaded;
            this.Unloaded += CardButton_Unloaded;

            // Named parts exist after InitializeComponent, so the default layout is applied now;
            // an IsFullBackground value set later is applied by its callback and again on Loaded.
            UpdateVisualsForFullBackground(); // Initial update
        }

        /// <summary>
        /// Public way to force an immediate poll; it does nothing unless status is Automatic or
        /// AutoUpdatePlayerCount is on.
        /// </summary>
        public async Task RefreshServerStatus()
        {
            await CheckServerStatus();
        }

        /// <summary>
        /// Polls in two steps: the live-status request, made only in Automatic mode, sets
        /// ActualOnlineStatus, and then the player-count request updates PlayerCount. Any exception
        /// from a request or from parsing ends the check silently and leaves the earlier values in
        /// place.
        /// </summary>
        private async Task CheckServerStatus()
        {
            // Only check server if OnlineStatus is automatic or AutoUpdatePlayerCount is true
            if (OnlineStatus != OnlineStatus.Automatic && !AutoUpdatePlayerCount)
                return;

            try
            {
                // Fetch server live status
                if (OnlineStatus == OnlineStatus.Automatic)
                {

                    var liveStatusResponse = await JSONLib.GetServerLiveStatus(this.ServerApiType);

                    var status = JSONLib.ServerStatus.FromJson(liveStatusResponse);

                    // Store the previous value to see if it changed
                    var previousStatus = ActualOnlineStatus;

                    // Update the status based on response
                    if (status == null || !status.Online)
                    {
                        ActualOnlineStatus = OnlineStatus.Offline;
                    }
                    else if (status.IsGmOnly)
                    {
                        ActualOnlineStatus = OnlineStatus.GMOnly;
                    }
                    else
                    {
                        ActualOnlineStatus = OnlineStatus.Online;
                    }

                    // Only update display if status changed
                    if (previousStatus != ActualOnlineStatus)
                    {
                        UpdateDisplayStatus();
                    }
                }

                // Fetch current player count if needed
                if (AutoUpdatePlayerCount || OnlineStatus == OnlineStatus.Automatic)
                {

                    var playerCountResponse = await JSONLib.GetServerPlayersOnline(this.ServerApiType);
                    var playerCountStatus = JSONLib.ServerOnlineStatus.FromJson(playerCountResponse);


                    // Force UI update on the main thread
                    var newPlayerCount = playerCountStatus.PlayersOnline;
                    this.Dispatcher.BeginInvoke(new Action(() => 
                    {
                        // Always force update by setting PlayerCount directly from the main thread
                        // This ensures both display and information update
                        if (PlayerCount != newPlayerCount)
                        {
                            PlayerCount = newPlayerCount; // This will trigger OnPlayerCountChanged which calls UpdateServerInfo
                            UpdateServerInfo(); // Also force direct call to ensure immediate update
                        }
                    }));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops both refresh loops while the card is out of the visual tree; Loaded restarts the
        /// text timer, and restarts polling if either flag asks for it.
        /// </summary>
        private void CardButton_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stop timer
            _updateTimer.Stop();
            _statusCheckTimer.Stop();
        }

        /// <summary>
        /// Runs on every load, including reloads after Unloaded, so each step here must be
        /// repeatable: height capture, text, display status, selection visuals, polling, hover
        /// handlers and layout.
        /// </summary>
        private async void CardButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Save the original height before making any changes
            if (!double.IsNaN(this.Height) && this.Height > 0)
            {
                _originalHeight = this.Height;
            }
            else if (this.ActualHeight > 0)
            {
                _originalHeight = this.ActualHeight;
            }
            else
            {
                _originalHeight = 153;
            }

            UpdateServerInfo();

            // Start timer
            _updateTimer.Start();

            // Initialize display status
            UpdateDisplayStatus();

            // Initialize selected state
            UpdateSelectedState();

            // Check server status if needed
            if (OnlineStatus == OnlineStatus.Automatic || AutoUpdatePlayerCount)
            {
                // The first poll is awaited before the timer starts, so the next automatic poll
                // comes about one minute after this one finishes.
                await CheckServerStatus();
                _statusCheckTimer.Start();
            }

            // Register hover animations - but only when not selected
            SetupHoverAnimations();

            // Ensure visuals are applied after the control is fully loaded
            UpdateVisualsForFullBackground();
        }

        /// <summary>
        /// Returns quietly until the named template parts exist. Full-background mode hides the
        /// gradient and icon, shows the image at full opacity, drops any explicit Height in favour
        /// of MinHeight 153, and resets the scale to 1.0. Gradient mode restores the gradient and
        /// icon with the image at 0.06 opacity.
        /// </summary>
        private void UpdateVisualsForFullBackground()
        {
            if (GradientLayer == null || ImageLayer == null || ServerIconImage == null || OnlineBadge == null)
                return;

            if (IsFullBackground)
            {
                GradientLayer.Visibility = Visibility.Collapsed;
                ImageLayer.Opacity = 1;
                ServerIconImage.Visibility = Visibility.Collapsed;
                OnlineBadge.Visibility = Visibility.Visible;

                // Force fixed height like ServerInformation
                this.ClearValue(FrameworkElement.HeightProperty);
                this.MinHeight = 153;
                _originalHeight = 153;
                if (RootScale != null)
                {
                    RootScale.ScaleX = 1.0;
                    RootScale.ScaleY = 1.0;
                    // Passing null removes any running scale animation, so the 1.0 values set just
                    // above take effect instead of an animated value.
                    RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                }
            }
            else
            {
                GradientLayer.Visibility = Visibility.Visible;
                ImageLayer.Opacity = 0.06;
                ServerIconImage.Visibility = Visibility.Visible;
                OnlineBadge.Visibility = Visibility.Visible;

                // Only clear MinHeight - don't clear Height if user explicitly set it
                this.ClearValue(FrameworkElement.MinHeightProperty);
            }
        }


        /// <summary>
        /// Removing before adding keeps exactly one subscription per handler, however many times
        /// Loaded runs.
        /// </summary>
        private void SetupHoverAnimations()
        {
            // Mouse events; Loaded runs again after each reload, so earlier handlers are taken off first
            this.MouseEnter -= CardButton_MouseEnter;
            this.MouseLeave -= CardButton_MouseLeave;
            this.MouseEnter += CardButton_MouseEnter;
            this.MouseLeave += CardButton_MouseLeave;
        }

        /// <summary>
        /// Selected cards show the hover look permanently. Deselecting reverts to normal even while
        /// the mouse is still over the card, until the next MouseEnter.
        /// </summary>
        private void UpdateSelectedState()
        {
            if (IsFullBackground)
                return;

            if (IsSelected)
            {
                // Apply hover effect when selected, even without mouse hover
                AnimateToHoverColors();
                AnimateToHoverSize();
            }
            else
            {
                // Revert to normal state when not selected
                AnimateToNormalColors();
                AnimateToNormalSize();
            }
        }

        // This method animates scale without affecting other properties
        private void AnimateToHoverSize()
        {
            // Full-background mode keeps the scale at the 1.0 set by
            // UpdateVisualsForFullBackground.
            if (IsFullBackground)
                return;

            if (RootScale == null)
                return;

            // Animate ONLY the scale transform
            var animation = new DoubleAnimation
            {
                To = 1.03,  // Scale up by 3%
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // Apply directly to the transform
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            // One animation instance drives both axes, so X and Y stay in step. Starting it
            // replaces any running scale animation from its current value, so quick enter/leave
            // changes do not jump.
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }

        private void AnimateToNormalSize()
        {
            if (IsFullBackground)
                return;

            if (RootScale == null)
                return;

            // Animate ONLY the scale transform
            var animation = new DoubleAnimation
            {
                To = 1.0,  // Scale back to normal
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // Apply directly to the transform
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }

        /// <summary>
        /// Selected cards already show the hover state, so hover only animates unselected ones;
        /// MouseLeave mirrors this.
        /// </summary>
        private void CardButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (IsFullBackground)
                return;

            // Only apply hover effects if not already selected
            if (!IsSelected)
            {
                AnimateToHoverColors();
                AnimateToHoverSize();
            }
        }

        private void CardButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (IsFullBackground)
                return;

            // Only revert to normal if not selected
            if (!IsSelected)
            {
                AnimateToNormalColors();
                AnimateToNormalSize();
            }
        }

        /// <summary>
        /// Builds a new storyboard on every call that targets the Color of the named GradientStop1
        /// and GradientStop2; Begin(this) resolves those names in this control's name scope.
        /// </summary>
        private void AnimateToHoverColors()
        {
            if (IsFullBackground)
                return;

            var storyboard = new Storyboard();
            storyboard.FillBehavior = FillBehavior.HoldEnd; // the hover colours stay until the leave animation replaces them

            var colorAnimation1 = new ColorAnimation
            {
                To = HoverGradientStartColor,
                Duration = TimeSpan.FromMilliseconds(300),
            };

            var colorAnimation2 = new ColorAnimation
            {
                To = HoverGradientEndColor,
                Duration = TimeSpan.FromMilliseconds(300),
            };

            // Set target for animations with explicit target names
            Storyboard.SetTargetName(colorAnimation1, "GradientStop1");
            Storyboard.SetTargetProperty(colorAnimation1, new PropertyPath("Color"));

            Storyboard.SetTargetName(colorAnimation2, "GradientStop2");
            Storyboard.SetTargetProperty(colorAnimation2, new PropertyPath("Color"));

            // Add animations directly to the storyboard
            storyboard.Children.Add(colorAnimation1);
            storyboard.Children.Add(colorAnimation2);

            // Use FrameworkElement instead of DependencyObject to ensure we can find named elements
            storyboard.Begin(this);
        }

        private void AnimateToNormalColors()
        {
            if (IsFullBackground)
                return;

            var storyboard = new Storyboard();
            // With Stop, the animation releases the gradient stops when it finishes, so they
            // settle on their non-animated values instead of a held one.
            storyboard.FillBehavior = FillBehavior.Stop;

            var colorAnimation1 = new ColorAnimation
            {
                To = NormalGradientStartColor,
                Duration = TimeSpan.FromMilliseconds(300),
            };

            var colorAnimation2 = new ColorAnimation
            {
                To = NormalGradientEndColor,
                Duration = TimeSpan.FromMilliseconds(300),
            };

            // Set target for animations with explicit target names
            Storyboard.SetTargetName(colorAnimation1, "GradientStop1");
            Storyboard.SetTargetProperty(colorAnimation1, new PropertyPath("Color"));

            Storyboard.SetTargetName(colorAnimation2, "GradientStop2");
            Storyboard.SetTargetProperty(colorAnimation2, new PropertyPath("Color"));

            // Add animations directly to the storyboard
            storyboard.Children.Add(colorAnimation1);
            storyboard.Children.Add(colorAnimation2);

            // Use FrameworkElement instead of DependencyObject to ensure we can find named elements
            storyboard.Begin(this);
        }

        /// <summary>
        /// Called on load, on every OnlineStatus change after load, and when a poll changes
        /// ActualOnlineStatus.
        /// </summary>
        private void UpdateDisplayStatus()
        {
            // If OnlineStatus is Automatic, the display status is based on ActualOnlineStatus
            if (OnlineStatus == OnlineStatus.Automatic)
            {
                DisplayOnlineStatus = ActualOnlineStatus;
            }
            else
            {
                DisplayOnlineStatus = OnlineStatus; // Use the manually set status
            }

            // Force the template to update by invalidating its visual
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.InvalidateVisual();
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }


        // Format into "x d y h" if ≥ 1 hour, else "z min"
        private static string FormatSpan(TimeSpan span)
        {
            // Under one hour, minutes are rounded up with a floor of 1: 30 seconds gives "1 min"
            // and 59.2 minutes gives "60 min". Otherwise days are truncated and Hours is the 0–23
            // remainder: 26.5 hours gives "1 d 2 h".
            return span.TotalHours < 1
                ? $"{Math.Max(1, (int)Math.Ceiling(span.TotalMinutes))} min"
                : $"{(int)span.TotalDays} d {span.Hours} h";
        }

        /// <summary>
        /// Builds the one-line status text: a countdown before StartDate, or players and uptime
        /// afterwards. The write is always queued on the dispatcher, so ServerInfo changes shortly
        /// after this method returns.
        /// </summary>
        private void UpdateServerInfo()
        {
            try
            {
                DateTime now = DateTime.Now;

                // Pre-ship server: show countdown to go-live / beta instead of uptime.
                if (now < StartDate)
                {
                    // With the beta 30 minutes away this gives "Beta in 30 min". With the beta
                    // passed and launch 26 hours away it gives "Beta • launch in 1 d 2 h". With no
                    // beta and launch 3 hours away it gives "Opens in 0 d 3 h".
                    bool hasBeta = BetaStartDate != DateTime.MinValue;
                    string countdown =
                        !hasBeta                  ? $"Opens in {FormatSpan(StartDate - now)}" :
                        now < BetaStartDate       ? $"Beta in {FormatSpan(BetaStartDate - now)}" :
                                                    $"Beta • launch in {FormatSpan(StartDate - now)}";

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ServerInfo = countdown;
                    }));
                    return;
                }

                TimeSpan timeSince = now - StartDate;

                // Calculate days and hours
                int days = (int)timeSince.TotalDays;
                // Uses the same truncation as FormatSpan's long form, even under an hour, so 45
                // minutes after launch shows "0 d 0 h".
                int hours = timeSince.Hours;

                // Show online count if auto-update is enabled
                string playerPart;

                if (OnlineStatus == OnlineStatus.Automatic || AutoUpdatePlayerCount)
                {
                    // Make sure PlayerCount is valid before using it
                    playerPart = PlayerCount >= 0 ? $"{PlayerCount} player (s)" : BaseServerInfo;
                }
                else
                {
                    playerPart = BaseServerInfo;
                }

                string newServerInfo = $"{playerPart} • {days} d {hours} h";

                // Ensure UI update happens on UI thread
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ServerInfo = newServerInfo;
                }));
            }
            catch (Exception)
            {
                // The fallback keeps the same player part and reports zero uptime.
                string fallbackPlayerPart = (OnlineStatus == OnlineStatus.Automatic || AutoUpdatePlayerCount) && PlayerCount >= 0
                    ? $"{PlayerCount} player (s)" : BaseServerInfo;
                string fallbackInfo = $"{fallbackPlayerPart} • 0 d 0 h";

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ServerInfo = fallbackInfo;
                }));
            }
        }



    }
}
