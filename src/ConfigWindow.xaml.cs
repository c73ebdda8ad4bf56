/*
 * A dialog that edits three strings, a service location and two keys: the caller sets the
 * properties, Window_Loaded copies them into the text boxes, and the check image copies the boxes
 * back and sets DialogResult true only when all three are non-empty. Cancel sets DialogResult
 * false and leaves the properties as they were.
 */
using System.Windows;
using System.Windows.Input;

namespace AudiobookPlayer
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : Window
    {
        public string WsLocation { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }

        public ConfigWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.TextLocation.Text = WsLocation;
            this.TextAccess.Text = AccessKey;
            this.TextSecret.Text = SecretKey;
        }

        private void Check_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A blank field keeps the dialog open with a warning instead of returning.
            if (!this.StringsFilled())
            {
                MessageBox.Show("All fields must be filled!", "Warning", MessageBoxButton.OK);
            } else
            {
                this.WsLocation = this.TextLocation.Text;
                this.AccessKey= this.TextAccess.Text;
                this.SecretKey = this.TextSecret.Text;

                // Setting DialogResult makes ShowDialog return this value to the caller.
                this.DialogResult = true;
                this.Close();
            }
        }

        private bool StringsFilled()
        {
            return !string.IsNullOrEmpty(this.TextAccess.Text) &&
                   !string.IsNullOrEmpty(this.TextSecret.Text) &&
                   !string.IsNullOrEmpty(this.TextLocation.Text);
        }

        private void Cancel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender == this)
            {
                this.DragMove();
            }
        }

    }

}
