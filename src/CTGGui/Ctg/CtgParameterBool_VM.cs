/*
 * A boolean parameter whose value is its selection state: Value reads and writes IsSelected, and
 * ValueString converts using the text form of Boolean.
 */
using System;
using System.Windows;


namespace CtgGUI.Ctg
{
	public class CtgParameterBool_VM : CtgParameter_VM
	{
		public CtgParameterBool_VM(string id, bool value)
			: base(id)
		{
			_defaultValue = value;
			Value = value;
			IsSelected = value;
		}

		public override bool IsSelected
		{
			get { return _isSelected; }
			set
			{
				if (_isSelected == value) return;
				_isSelected = value;
				NotifyPropertyChanged("IsSelected");
				NotifyPropertyChanged("Value");
			}
		}

		public bool Value
		{
			get
			{
				return IsSelected;
			}
			set
			{
				IsSelected = value;
			}
		}

		/// <summary>
		/// Writes "True" or "False"; Boolean.Parse accepts either case and throws on any other
		/// text.
		/// </summary>
		public override string ValueString
		{
			get { return Value.ToString(); }
			set { Value = Boolean.Parse(value); }
		}

		private bool _defaultValue;
		public override string DefaultString
		{
			get { return _defaultValue.ToString(); }
		}

		private bool _isSelected;
	}
}
