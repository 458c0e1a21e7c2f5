using System;
using System.Windows;

namespace ValraRel
{
    /// <summary>
    /// A dialog box to choose a value of an enum.
    /// </summary>
    public partial class FormComboBox : Window
    {
        /// <summary>
        /// Lists the values of <paramref name="value"/>'s enum, with <paramref name="value"/>
        /// selected.
        /// </summary>
        public FormComboBox(Enum value, string caption)
        {
            DataContext = new ViewModel_ComboBox(value, caption, caption);
            InitializeComponent();
        }

        /// <summary>
        /// Lists the values of <paramref name="enumType"/>, with the one at <paramref name="idx"/>
        /// selected.
        /// </summary>
        public FormComboBox(Type enumType, int idx, string caption)
        {
            DataContext = new ViewModel_ComboBox(enumType, idx, caption, caption);
            InitializeComponent();
        }

        /// <summary>
        /// Gets the chosen enum value.
        /// </summary>
        public object SelectedItem
        {
            get { return ((ViewModel_ComboBox)DataContext).ViewModel_EnumValue; }
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is chosen yet when the dialog opened with no selection.
            if (SelectedItem == null)
            {
                return;
            }
            DialogResult = true;
        }
    }
}
