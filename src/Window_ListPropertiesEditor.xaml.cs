using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace ValraRel
{
    /// <summary>
    /// A dialog box to edit the stored positions; it edits a copy of the list.
    /// </summary>
    public partial class Window_ListPropertiesEditor : Window
    {
        private readonly ObservableCollection<Position> m_Items = new ObservableCollection<Position>();

        public Window_ListPropertiesEditor()
        {
            InitializeComponent();
            DataGrid_List.ItemsSource = m_Items;
        }

        /// <summary>
        /// Shows a copy of <paramref name="list"/>; the list itself is not changed.
        /// </summary>
        public void SetList(List<Position> list)
        {
            m_Items.Clear();
            foreach (Position position in list)
            {
                m_Items.Add(new Position(position.Name, position.Value));
            }
        }

        /// <summary>
        /// Replaces the items of <paramref name="list"/> with the edited ones.
        /// </summary>
        public void SetPropertiesToList(List<Position> list)
        {
            list.Clear();
            list.AddRange(m_Items);
        }

        private void Button_Add_Click(object sender, RoutedEventArgs e)
        {
            m_Items.Add(new Position(string.Empty, 0));
        }

        private void Button_Remove_Click(object sender, RoutedEventArgs e)
        {
            // An item cannot be removed while its row is being edited.
            DataGrid_List.CommitEdit(DataGridEditingUnit.Row, true);
            if (DataGrid_List.SelectedItem is Position position)
            {
                m_Items.Remove(position);
            }
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // A cell still being edited is written to its position first.
            DataGrid_List.CommitEdit(DataGridEditingUnit.Row, true);
            DialogResult = true;
        }
    }
}
