/*
 * A WPF window base that implements INotifyPropertyChanged, so bindings to a window's own
 * properties refresh. A setter either names its property with a lambda, whose member name is read
 * from the expression tree, or calls with no argument and gets its own name from CallerMemberName.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace FennoNo.SmartJobManager.Windows.UI
{
    public class PropertyChangedWindow: Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyOfPropertyChange<TProperty>(Expression<System.Func<TProperty>> property)
        {
            NotifyOfPropertyChange(GetMemberInfo(property).Name);
        }

        public void NotifyOfPropertyChange([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private MemberInfo GetMemberInfo(System.Linq.Expressions.Expression expression)
        {
            var lambda = (LambdaExpression)expression;
            // If the body is a unary node, such as a conversion, its operand holds the member
            // access. In either case the member's name is used as the property name.
            return ((MemberExpression)(lambda.Body is UnaryExpression ? ((UnaryExpression)lambda.Body).Operand : lambda.Body)).Member;
        }
    }
}
