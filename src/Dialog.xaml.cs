using System.Windows;

namespace SqlAServer
{
    /// <summary>
    /// Edit Json: MainWindow fills DTextBox and wires ReloadPB and SavePB itself.
    /// </summary>
    public partial class Dialog : Window
    {
        /// <summary>The text the dialog was opened with; Reload puts it back.</summary>
        public string text;

        public Dialog()
        {
            InitializeComponent();
        }
    }
}
