using System.Windows;

namespace SqlAServer
{
    /// <summary>
    /// Logs: a read-only table whose columns MainWindow adds.
    /// </summary>
    public partial class TableDialog : Window
    {
        public TableDialog()
        {
            InitializeComponent();
        }
    }
}
