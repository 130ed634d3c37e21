/*
 * A titled parameter holding sub-parameters whose selection follows its own.
 */
using System.Windows;
using System.Collections.ObjectModel;


namespace CtgGUI.Ctg
{
	public class CtgParameterGroup_VM : CtgParameter_VM
	{
		public string Title { get; set; }

		public CtgParameterGroup_VM(string id, string title) : base(id)
		{
			Title = title;
		}
        
		public ObservableCollection<CtgParameter_VM> SubParams{get{return _subParams;}}
		private ObservableCollection<CtgParameter_VM> _subParams = new ObservableCollection<CtgParameter_VM>();

		public override bool IsSelected
		{
			get
			{
				return base.IsSelected;
			}
			// The cascade runs even when the group's own value is unchanged, and it reaches only
			// the sub-parameters present at the time of setting.
			set
			{
				base.IsSelected = value;
				foreach(CtgParameter_VM param in SubParams)
				{
					param.IsSelected = value;
				}
			}
		}
	}
}
