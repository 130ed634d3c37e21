/*
 * A parameter group type that adds no behaviour to CtgParameterGroup_VM.
 */
using System.Windows;


namespace CtgGUI.Ctg
{
	public class CtgParameterCustomDecel_VM : CtgParameterGroup_VM
	{
		public  CtgParameterCustomDecel_VM(string id, string title)
			: base(id, title)
		{

		}
	}

}
