/*
 * Language picker that builds one tile button per entry of GameLanguage.Choices and marks the tile
 * at GameLanguage.CurrentIndex by setting its Tag to the string "True". Clicking a tile writes
 * that language with GameLanguage.Save. On success the dialog closes with DialogResult true; on
 * failure an error is shown and the player can pick again.
 */
using Drasavex.Classes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Drasavex.New_Controls
{
    /// <summary>
    /// The language picker for an existing game installation.
    /// </summary>
    public partial class LanguageWindow : Window
    {
        public LanguageWindow()
        {
            InitializeComponent();

            // Read once, before the loop, so every tile is compared against the same index.
            int current = GameLanguage.CurrentIndex();
            for (int i = 0; i < GameLanguage.Choices.Length; i++)
            {
                GameLanguage.Choice choice = GameLanguage.Choices[i];
                Button tile = new Button
                {
                    Content = choice.Name,
                    Style = (Style)FindResource("GladeLanguageTile"),
                    Tag = (i == current) ? "True" : "False"
                };
                // The lambda captures the loop-local choice, which is a fresh variable on each
                // pass, so each tile saves its own language rather than the last one.
                tile.Click += (s, e) => Pick(choice);
                LanguageList.Items.Add(tile);
            }
        }

        private void Pick(GameLanguage.Choice choice)
        {
            // A failed write leaves the dialog open with no DialogResult.
            if (!GameLanguage.Save(choice))
            {
                ErrorText.Text = "Could not write custom.ini in the game folder. Check that the folder is not read-only.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            DialogResult = true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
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
