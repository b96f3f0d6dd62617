/*
 * Button for one article in a slider. The constructor keeps the launcher window and the article it
 * stands for, and SetAsCurrentSelected marks this dot as the current one by disabling it.
 */
using System.Windows;
using System.Windows.Controls;
using Article = Drasavex.Classes.JSONLib.ArticlesList;

namespace Drasavex.New_Controls
{
    /// <summary>
    /// Interaction logic for SliderDot.xaml
    /// </summary>
    public partial class SliderDot : Button
    {
        private LauncherWindow launcherWindow = null;
        private Article article = null;

        public SliderDot(LauncherWindow _launcherWindow, Article _article)
        {
            InitializeComponent();
            article = _article;
            launcherWindow = _launcherWindow;
        }

        /// <summary>
        /// Disabling is the only marker, and this class has no method that re-enables the dot.
        /// </summary>
        public void SetAsCurrentSelected()
        {
            this.IsEnabled = false;
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

    }
}
