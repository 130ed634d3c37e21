/*
 * A base parameter view model with an Id, selection and visibility flags, and text value hooks
 * that subclasses override. Obj and DefaultObj package the Id with the current or default text as
 * a CtgParam.
 */
using System.Windows;

using Zalrevel.ScenarioFileLib;

namespace CtgGUI.Ctg
{
	public class CtgParameter_VM : CtgBase_VM
	{
		#region Fields

		string _id = "";
        
		#endregion

		public CtgParameter_VM(string id)			
		{
			Id = id;
		}

		public string Id
		{
			get { return _id; }
			set
			{
				_id = value;
				NotifyPropertyChanged("Id");
			}
		}

		private bool _isSelected;
		/// <summary>
		/// A change also announces Value, because subclasses derive Value from the selection.
		/// </summary>
		public virtual bool IsSelected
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


		private bool _isVisible = true;
		public virtual bool IsVisible
		{
			get { return _isVisible; }
			set
			{
				if (_isVisible == value) return;
				_isVisible = value;
				NotifyPropertyChanged("IsVisible");
				NotifyPropertyChanged("Value");
			}
		}


		protected virtual void ResetToDefault()
		{

		}
	
		public virtual string ValueString
		{
			get { return null; }
			set { }
		}
        
		public virtual string DefaultString
		{
			get { return null; }
		}

		/// <summary>
		/// Reading builds a new CtgParam each time; assigning applies the value only when its Id
		/// matches this parameter's Id.
		/// </summary>
		public CtgParam Obj
		{
			get
			{
				return new CtgParam(){ Id = Id, PrimitiveValue = ValueString };
			}
			set
			{
				if (Id != value.Id) return;
				ValueString = value.PrimitiveValue;
			}
		}

		public CtgParam DefaultObj
		{
			get
			{
				return new CtgParam(){ Id = Id, PrimitiveValue = DefaultString };
			}
		}
	}
}
