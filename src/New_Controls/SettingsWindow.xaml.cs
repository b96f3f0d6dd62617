/*
 * Settings dialog that mixes launcher options with settings kept in the game folder. The
 * constructor fills every combo box from the caller's current values, and game-folder settings
 * (language, display, renderer) are read only when the game executable sits next to the launcher.
 * Each game-folder control records its starting index, and Save_Click writes only the ones that
 * changed; each failed write shows its own warning without stopping the others. Save_Click then
 * publishes the launcher options through the Selected* properties for the opener to read. The
 * full-check button hands work to the owning LauncherWindow.
 */
using Drasavex.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Drasavex.New_Controls
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Stays 0 unless Save_Click finds a selected thread count.
        /// </summary>
        public int SelectedThreads { get; private set; }
        public double SelectedUiScale { get; private set; }
        public bool SelectedSpeedAverage { get; private set; }

        // Graphics engine choice, stored and applied on Save.
        public string SelectedRenderer { get; private set; }

        // The scale factors behind the dropdown entries ("Auto" first = current behavior).
        private readonly List<double> _scaleValues = new List<double>();

        // Selection when the window opened, to pick out what the player actually changed.
        private bool _gameInstalled;
        /// <summary>
        /// -1 means no starting selection was recorded, which happens when the game is missing or
        /// could not be read.
        /// </summary>
        private int _initialRenderer = -1;
        private int _initialLanguage = -1;

        // Game resolution / fullscreen, saved into the game folder on Save.
        private Classes.GameDisplay.Settings _display;
        private List<Classes.GameDisplay.Mode> _modes = new List<Classes.GameDisplay.Mode>();
        private int _initialDisplayMode = -1;
        private int _initialResolution = -1;

        public SettingsWindow(int currentThreads, double currentUiScale, bool currentSpeedAverage)
        {
            InitializeComponent();

            // Thread count: 1..16.
            for (int i = 1; i <= 16; i++)
                ThreadCountComboBox.Items.Add(i);
            // The boxed int matches one of the items by value; a count outside 1..16 leaves
            // nothing selected, and Save_Click then never sets DialogResult true.
            ThreadCountComboBox.SelectedItem = currentThreads;

            // UI scale: Auto plus the fixed steps, preselecting the current choice.
            SelectedUiScale = currentUiScale;
            // 0.0 stands for "Auto" at index 0, keeping _scaleValues aligned index-for-index with
            // the combo items.
            _scaleValues.Add(0.0);
            UiScaleComboBox.Items.Add("Auto");
            int scaleIndex = 0;
            foreach (double step in LauncherWindow.UI_SCALE_STEPS)
            {
                // Doubles are compared within a tolerance. For example, a current scale of 1.25
                // matches its step and scaleIndex becomes that step's combo index, while a value
                // matching no step leaves "Auto" selected.
                if (Math.Abs(step - currentUiScale) < 0.001)
                    scaleIndex = _scaleValues.Count;
                _scaleValues.Add(step);
                // A step of 1.25 is shown as "125%".
                UiScaleComboBox.Items.Add(((int)Math.Round(step * 100)) + "%");
            }
            UiScaleComboBox.SelectedIndex = scaleIndex;

            // Speed display: average download speed or current.
            SelectedSpeedAverage = currentSpeedAverage;
            SpeedModeComboBox.Items.Add("Average");
            SpeedModeComboBox.Items.Add("Current");
            // Index 0 is Average and index 1 is Current; Save_Click reads it back the same way.
            SpeedModeComboBox.SelectedIndex = currentSpeedAverage ? 0 : 1;

            // Game language.
            foreach (Classes.GameLanguage.Choice choice in Classes.GameLanguage.Choices)
                LanguageComboBox.Items.Add(choice);
            // The game counts as installed when its executable exists in the launcher's base
            // directory; InitDisplay and InitRenderer depend on this flag, so it must be set
            // before they run.
            _gameInstalled = System.IO.File.Exists(
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Downloader.GAME_EXE_NAME));
            if (_gameInstalled)
            {
                _initialLanguage = Classes.GameLanguage.CurrentIndex();
                LanguageComboBox.SelectedIndex = _initialLanguage;
            }
            else
            {
                LanguageComboBox.IsEnabled = false;
                LanguageHint.Text = "Available once the game is downloaded.";
            }

            // Game resolution / fullscreen.
            InitDisplay();

            InitRenderer();
        }

        // Graphics engine patching.
        private void InitRenderer()
        {
            foreach (Classes.GameRenderer.Choice choice in Classes.GameRenderer.Choices)
                RendererComboBox.Items.Add(choice);
            SelectedRenderer = Classes.GameRenderer.Stored();
            if (!_gameInstalled)
            {
                RendererComboBox.IsEnabled = false;
                RendererHint.Text = "Available once the game is downloaded.";
            }
            else
            {
                // The starting index is kept so Save_Click can tell whether the player picked a
                // different engine.
                RendererComboBox.SelectedIndex = _initialRenderer = Classes.GameRenderer.IndexOf(SelectedRenderer);
                // Tell what was actually patched on the last start, so the player can see the
                // fallback without opening the log.
                string active = Classes.GameRenderer.LastActive();
                // For other stored values the hint text is left as it was.
                if (SelectedRenderer == "auto" && active != null)
                    RendererHint.Text = "Automatic picks what works on this PC (last start: " + active +
                        "). Choose DirectX 9 if the game shows a DirectX error.";
                else if (SelectedRenderer == "off")
                    RendererHint.Text = "Disabled: the launcher leaves the game files as they are, " +
                        "so !dgVoodoo-toggle.bat decides.";
            }
        }

        private void InitDisplay()
        {
            DisplayModeComboBox.Items.Add("Window");
            DisplayModeComboBox.Items.Add("Full screen");

            if (!_gameInstalled)
            {
                // _display stays null, so SaveDisplay returns without writing.
                DisplayModeComboBox.IsEnabled = ResolutionComboBox.IsEnabled = false;
                DisplayHint.Text = "Available once the game is downloaded.";
                return;
            }

            try
            {
                // If either call throws, the catch disables both boxes; with no selection,
                // SaveDisplay then has nothing to write.
                _display = Classes.GameDisplay.Read();
                _modes = Classes.GameDisplay.Modes();
                // Keep a non-standard saved resolution selectable instead of dropping it.
                if (_display.Width > 0 && _display.Height > 0 &&
                    !_modes.Any(m => m.Width == _display.Width && m.Height == _display.Height))
                {
                    _modes.Add(new Classes.GameDisplay.Mode(_display.Width, _display.Height));
                    // The list is re-sorted widest first, then tallest, so the added mode lands
                    // among the others; the combo items are added from this order, so indexes
                    // match _modes.
                    _modes = _modes.OrderByDescending(m => m.Width).ThenByDescending(m => m.Height).ToList();
                }
                foreach (Classes.GameDisplay.Mode m in _modes)
                    ResolutionComboBox.Items.Add(m);
                // The current resolution, else 1600x900, else the first mode at most 1600 wide.
                int selection = _modes.FindIndex(m => m.Width == _display.Width && m.Height == _display.Height);
                if (selection < 0)
                {
                    selection = _modes.FindIndex(m => m.Width == 1600 && m.Height == 900);
                    if (selection < 0) selection = _modes.FindIndex(m => m.Width <= 1600);
                    // If every mode is wider than 1600 the first one is used; an empty list also
                    // gives 0, but the next line then selects nothing.
                    if (selection < 0) selection = 0;
                }
                // With no modes, _initialResolution stays -1 and the resolution box has no
                // selection.
                if (_modes.Count > 0) ResolutionComboBox.SelectedIndex = _initialResolution = selection;
                // Index 0 means windowed, index 1 full screen.
                DisplayModeComboBox.SelectedIndex = _initialDisplayMode = _display.Windowed ? 0 : 1;
            }
            catch (Exception)
            {
                DisplayModeComboBox.IsEnabled = ResolutionComboBox.IsEnabled = false;
                DisplayHint.Text = "Could not read the display modes.";
            }
        }

        private void SaveDisplay()
        {
            // Nothing to write unless the display settings were read and both boxes have a
            // selection.
            if (_display == null || DisplayModeComboBox.SelectedIndex < 0 || ResolutionComboBox.SelectedIndex < 0)
                return;
            // An unchanged choice skips the write, so client.ini is not rewritten needlessly.
            if (DisplayModeComboBox.SelectedIndex == _initialDisplayMode &&
                ResolutionComboBox.SelectedIndex == _initialResolution)
                return;
            Classes.GameDisplay.Mode mode = _modes[ResolutionComboBox.SelectedIndex];
            if (!Classes.GameDisplay.Save(new Classes.GameDisplay.Settings
            {
                Windowed = DisplayModeComboBox.SelectedIndex == 0,
                Width = mode.Width,
                Height = mode.Height,
                Frequency = Classes.GameDisplay.PickFrequency(mode, _display.Frequency)
            }))
                MessageBox.Show(
                    "Could not write client.ini in the game folder. Close the game and check that the " +
                    "folder is not read-only.",
                    "Game display", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ----------------------- Button events ----------------------------
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Game language.
            if (_gameInstalled && LanguageComboBox.SelectedIndex >= 0 &&
                LanguageComboBox.SelectedIndex != _initialLanguage &&
                !Classes.GameLanguage.Save(Classes.GameLanguage.Choices[LanguageComboBox.SelectedIndex]))
                MessageBox.Show(
                    "Could not write custom.ini in the game folder. Check that the folder is not read-only.",
                    "Game language", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Game resolution / fullscreen.
            SaveDisplay();
            // Graphics engine; applied right away, not at next start.
            if (_gameInstalled && RendererComboBox.SelectedIndex >= 0 &&
                RendererComboBox.SelectedIndex != _initialRenderer)
            {
                // The choice is stored for the launcher before Apply runs, so it stays stored even
                // when Apply fails to write custom.ini.
                SelectedRenderer = Classes.GameRenderer.Choices[RendererComboBox.SelectedIndex].Code;
                Classes.GameRenderer.Store(SelectedRenderer);
                if (!Classes.GameRenderer.Apply(SelectedRenderer, true))
                    MessageBox.Show(
                        "Could not write custom.ini in the game folder. Check that the folder is not read-only.",
                        "Graphics engine", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // With no selection, SelectedUiScale keeps the value passed to the constructor.
            if (UiScaleComboBox.SelectedIndex >= 0)
                SelectedUiScale = _scaleValues[UiScaleComboBox.SelectedIndex];
            // Any index but 1 counts as Average, including no selection.
            SelectedSpeedAverage = SpeedModeComboBox.SelectedIndex != 1;
            // DialogResult is set true only when a thread count is selected; otherwise ShowDialog
            // returns false, even though the game-folder settings above may already be written.
            if (ThreadCountComboBox.SelectedItem is int t)
            {
                SelectedThreads = t;
                DialogResult = true;
            }
            // This close matters when DialogResult was not set above.
            this.Close();
        }

        // Closes the settings window and tells the opener to run a full file check.
        private void Start_FullCheck(object sender, RoutedEventArgs e)
        {
            // The message box is modal, so the check starts only after the player dismisses it.
            MessageBox.Show(
                "Full check has started: every game file will be verified. This can take a few minutes.\n" +
                "Please close the game first!",
                "Full check", MessageBoxButton.OK, MessageBoxImage.Information);

            // Without a LauncherWindow owner, the window closes and no check runs.
            if (Owner is LauncherWindow launcher)
                launcher.PerformFullCheck();
            this.Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes without setting DialogResult, so ShowDialog returns false and nothing is
            // saved.
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
    }
}
