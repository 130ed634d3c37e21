/*
 * A numeric parameter with a range and step that reports its default until it is selected, and
 * reads and writes text with the invariant culture.
 */
using System;
using System.Windows;
using System.Globalization;

namespace CtgGUI.Ctg
{
	public class CtgParameterDouble_VM : CtgParameter_VM
	{
		public CtgParameterDouble_VM(string id, double value, double min, double max)
			: base(id)
		{
			Value = value;
			// Value is assigned while _defaultValue is still 0, so a nonzero value selects the
			// parameter; this line clears that selection again.
			IsSelected = false;
			Min = min;
			Max = max;
			// The step follows the width of the range: 0 to 1 gives 0.01, 0 to 20 gives 0.1, and
			// 50 to 210 gives 1.0.
			var range = max - min;
			if (range <= 1.0)
			{
				Step = 0.01;
			}
			else if (range <= 20.0)
			{
				Step = 0.1;
			}
			else
			{
				Step = 1.0;
			}

			_defaultValue = value;
		}
		public CtgParameterDouble_VM(string id, double value, double min, double max, double step)
			: base(id)
		{
			Value = value;
			IsSelected = false;
			Min = min;
			Max = max;
			Step = step;
            
			_defaultValue = value;
		}

		/// <summary>
		/// An unselected parameter reads as its default. Setting a value other than the default
		/// selects the parameter: with default 5, setting 7 makes it selected and reading then
		/// gives 7.
		/// </summary>
		public double Value
		{
			get
			{
				if (IsSelected)
				{
					return _value;
				}
				return _defaultValue;
			}
			set
			{
				if (_value == value && (IsSelected || _value == _defaultValue)) return;
				_value = value;
				if (_value != _defaultValue) IsSelected = true;
				NotifyPropertyChanged("Value");
			}
		}

		private double _min;
		public double Min
		{
			get { return _min; }
			set
			{
				if (_min == value) return;
				_min = value;
				NotifyPropertyChanged("Min");
			}
		}

		private double _max;
		public double Max
		{
			get { return _max; }
			set
			{
				if (_max == value) return;
				_max = value;
				NotifyPropertyChanged("Max");
			}
		}
		private double _step;
		public double Step
		{
			get { return _step; }
			set
			{
				if (_step == value) return;
				_step = value;
				NotifyPropertyChanged("Step");
			}
		}

		public override string ValueString
		{
			get { return Value.ToString(CultureInfo.InvariantCulture); }
			set { Value = Double.Parse(value, CultureInfo.InvariantCulture); }
		}

		private double _defaultValue;
		public override string DefaultString
		{
			get { return _defaultValue.ToString(CultureInfo.InvariantCulture); }
		}

		protected override void ResetToDefault()
		{
			if (!IsSelected)
			{
				Value = _defaultValue;
			}
		}

		private double _value;
	}
}
