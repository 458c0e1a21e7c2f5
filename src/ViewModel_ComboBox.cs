using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;

namespace ValraRel
{
    /// <summary>
    /// Combobox 표시를 위한 ViewModel<br/>
    /// enum 값을 title + description 형태로 담는다.
    /// </summary>
    public class ViewModel_ComboBox : ViewModel
    {
        #region ViewModel_Title
        /// <summary>
        /// ViewModel_Title (콤보박스 title)
        /// </summary>
        public string ViewModel_Title { get; set; }
        #endregion

        #region ViewModel_Label
        /// <summary>
        /// ViewModel_Label (선택된 콤보박스 값 라벨 텍스트)
        /// </summary>
        public string ViewModel_Label { get; set; }
        #endregion

        #region ViewModel_EnumValue
        /// <summary>
        /// ViewModel_EnumValue (콤보박스 선택값)
        /// </summary>
        public Enum ViewModel_EnumValue { get; set; }
        #endregion

        #region ViewModel_EnumDescriptorList
        /// <summary>
        /// ViewModel_EnumDescriptorList (콤보박스 선택값 리스트)
        /// </summary>
        public List<ViewModel_EnumDescriptor> ViewModel_EnumDescriptorList { get; set; }
        #endregion

        #region 생성자
        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="value">enum 변수</param>
        /// <param name="caption">캡션 테이블 Div 값</param>
        /// <param name="text">텍스트</param>
        public ViewModel_ComboBox
            (System.Enum value, string caption, string text)
        {
            ViewModel_Title = caption;
            ViewModel_Label = text;
            ViewModel_EnumValue = value;

            // GetType on a null enum value throws NullReferenceException, so this constructor
            // needs a non-null value; its runtime type decides which enum's members fill the list.
            var enumType = ViewModel_EnumValue.GetType();
            ViewModel_EnumDescriptorList = new List<ViewModel_EnumDescriptor>();

            // Enum.GetValues returns members sorted by underlying value, so list positions follow
            // numeric order, not declaration order; aliased members appear once per name.
            foreach (Enum member in Enum.GetValues(enumType))
            {
                ViewModel_EnumDescriptorList.Add(new ViewModel_EnumDescriptor(member));
            }
        }

        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="enumType">enum 의 type</param>
        /// <param name="idx">현재 Enum 값을 나타내는 index</param>
        /// <param name="caption">캡션 테이블 Div 값</param>
        /// <param name="text">텍스트</param>
        public ViewModel_ComboBox(System.Type enumType, int idx, string caption, string text)
        {
            // Only enum types are accepted, because Enum.GetValues needs one.
            if (!enumType.IsEnum)
            {
                throw new ArgumentException();
            }

            ViewModel_Title = caption;
            ViewModel_Label = (text);
            var values = Enum.GetValues(enumType);

            // An out-of-range index (negative, or at least the member count) leaves the selection
            // null instead of throwing, so callers and bindings must handle no selection.
            if(idx >= 0 && idx < values.Length)
            {
                // The index counts positions in the sorted member array, not underlying values:
                // for members valued 0, 5, 10, index 1 selects the member valued 5.
                ViewModel_EnumValue = values.GetValue(idx) as Enum;
            } else
            {
                ViewModel_EnumValue = null;
            }

            ViewModel_EnumDescriptorList = new List<ViewModel_EnumDescriptor>();
            
            foreach (Enum member in Enum.GetValues(enumType))
            {
                ViewModel_EnumDescriptorList.Add(new ViewModel_EnumDescriptor(member));
            }
        }
        #endregion
    }
}
