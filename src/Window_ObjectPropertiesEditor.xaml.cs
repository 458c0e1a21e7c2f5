using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ValraRel
{
    /// <summary>
    /// A dialog box to edit the public settings of an object: a label and an editor for each
    /// read/write property that is browsable.
    /// </summary>
    public partial class Window_ObjectPropertiesEditor : Window
    {
        /// <summary>
        /// Each edited property and the control that edits it.
        /// </summary>
        private readonly List<KeyValuePair<PropertyInfo, Control>> m_Editors = new List<KeyValuePair<PropertyInfo, Control>>();

        /// <summary>
        /// The values accepted by OK, written to an object by SetPropertiesToObject.
        /// </summary>
        private Dictionary<PropertyInfo, object> m_Values = new Dictionary<PropertyInfo, object>();

        public Window_ObjectPropertiesEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the settings of <paramref name="obj"/>; the object itself is not changed.
        /// </summary>
        public void SetObject(object obj)
        {
            Title = StringUtils.FriendlyTypeName(obj.GetType());
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                BrowsableAttribute browsable = property.GetCustomAttribute<BrowsableAttribute>();
                if (!property.CanRead || property.GetSetMethod() == null || (browsable != null && !browsable.Browsable))
                {
                    continue;
                }
                addRow(property, property.GetValue(obj));
            }
        }

        /// <summary>
        /// Writes the values accepted by OK to <paramref name="obj"/>.
        /// </summary>
        public void SetPropertiesToObject(object obj)
        {
            foreach (KeyValuePair<PropertyInfo, object> pair in m_Values)
            {
                pair.Key.SetValue(obj, pair.Value);
            }
        }

        private void addRow(PropertyInfo property, object value)
        {
            int row = Grid_Properties.RowDefinitions.Count;
            Grid_Properties.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            DescriptionAttribute description = property.GetCustomAttribute<DescriptionAttribute>();
            ReadOnlyAttribute readOnly = property.GetCustomAttribute<ReadOnlyAttribute>();
            bool isReadOnly = readOnly != null && readOnly.IsReadOnly;

            Control editor;
            if (property.PropertyType == typeof(bool))
            {
                editor = new CheckBox { IsChecked = (bool)value, IsEnabled = !isReadOnly, VerticalAlignment = VerticalAlignment.Center };
            }
            else if (property.PropertyType.IsEnum)
            {
                editor = new ComboBox { ItemsSource = Enum.GetValues(property.PropertyType), SelectedItem = value, IsEnabled = !isReadOnly };
            }
            else
            {
                editor = new TextBox { Text = Convert.ToString(value, CultureInfo.CurrentCulture), IsReadOnly = isReadOnly };
            }
            editor.Margin = new Thickness(2);

            Label label = new Label { Content = getLabel(property) };
            if (description != null)
            {
                label.ToolTip = lookUp(description.Description);
                editor.ToolTip = label.ToolTip;
            }

            Grid.SetRow(label, row);
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            Grid_Properties.Children.Add(label);
            Grid_Properties.Children.Add(editor);
            m_Editors.Add(new KeyValuePair<PropertyInfo, Control>(property, editor));
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<PropertyInfo, object> values = new Dictionary<PropertyInfo, object>();
            foreach (KeyValuePair<PropertyInfo, Control> pair in m_Editors)
            {
                object value;
                if (!tryGetValue(pair.Key.PropertyType, pair.Value, out value) || !isValid(pair.Key, value))
                {
                    // The dialog stays open, so the field can be corrected.
                    MessageBox.Show(string.Format(Properties.Resources.TheValueOfTheFieldIsNotValid, getLabel(pair.Key)),
                        Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    pair.Value.Focus();
                    return;
                }
                values[pair.Key] = value;
            }

            m_Values = values;
            DialogResult = true;
        }

        /// <summary>
        /// Reads the editor's value, converting a text to <paramref name="type"/>; false when it
        /// does not convert.
        /// </summary>
        private static bool tryGetValue(Type type, Control editor, out object value)
        {
            if (editor is CheckBox checkBox)
            {
                value = checkBox.IsChecked == true;
                return true;
            }
            if (editor is ComboBox comboBox)
            {
                value = comboBox.SelectedItem;
                return value != null;
            }
            try
            {
                value = Convert.ChangeType(((TextBox)editor).Text, type, CultureInfo.CurrentCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                value = null;
                return false;
            }
        }

        private static bool isValid(PropertyInfo property, object value)
        {
            foreach (ValidationAttribute attribute in property.GetCustomAttributes<ValidationAttribute>())
            {
                if (!attribute.IsValid(value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The DisplayName is a resource key, as the Description is.
        /// </summary>
        private static string getLabel(PropertyInfo property)
        {
            DisplayNameAttribute displayName = property.GetCustomAttribute<DisplayNameAttribute>();
            return lookUp(displayName != null ? displayName.DisplayName : property.Name);
        }

        /// <summary>
        /// Returns the resource named <paramref name="key"/>, or the key itself when there is none.
        /// </summary>
        private static string lookUp(string key)
        {
            string s = Properties.Resources.ResourceManager.GetString(key);
            return string.IsNullOrEmpty(s) ? key : s;
        }
    }
}
