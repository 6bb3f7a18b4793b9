/*
 * Shows a selection's address and size, e.g. UpdateSelection("B2:D5", 4, 3) displays "Range:
 * B2:D5" and "4 rows x 3 columns".
 */
using System;
using System.Windows.Controls;

namespace ExcelAiAddin.TaskPane
{
    public partial class SelectionInfo : UserControl
    {
        public SelectionInfo()
        {
            InitializeComponent();
        }

        public void UpdateSelection(string address, int rows, int cols)
        {
            RangeText.Text = "Range: " + address;
            SizeText.Text = $"{rows} rows x {cols} columns";
        }
    }
}
