// Stand-in for the suite's UI base library (Lleap.Ui.Base), which can't be had: the view model base class.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Lleap.Ui.Base.Bases
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            var member = property.Body as MemberExpression;
            NotifyPropertyChanged(member != null ? member.Member.Name : null);
        }
    }
}
