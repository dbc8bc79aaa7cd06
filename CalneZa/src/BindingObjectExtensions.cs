using Xamarin.Forms;
using System.Reflection;

namespace CalneZa.View {
    public static class BindingObjectExtensions
    {
        /// Get the binding from a bindable object.
        /// - Parameter property: The bindable object to get the binding from.
        /// - Returns: The wrapped binding.
        public static Binding GetBinding(this BindableObject self, BindableProperty property)
        {
            var context = typeof(BindableObject).GetTypeInfo().GetDeclaredMethod("GetContext")?.Invoke(self, new BindableProperty[] { property });
            var binding = context?.GetType().GetTypeInfo().GetDeclaredField("Binding")?.GetValue(context);
            return binding as Binding;
        }

        /// Get the actual binding expression from a binding.
        /// - Parameter binding: The wrapped binding.
        /// - Returns: The actual binding expression.
        public static object GetBindingExpression(this Binding self)
        {
            var expressionInfo = self?.GetType().GetTypeInfo().GetDeclaredField("_expression");
            return expressionInfo?.GetValue(self);
        }
    }
}
