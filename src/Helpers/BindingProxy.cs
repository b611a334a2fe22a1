/*
 * A Freezable with a single bindable Data property. Because it is a Freezable, it can be placed in
 * resources and still take part in bindings.
 */
using System.Windows;

namespace ObdeNix.AIBridge.Helpers
{
    public sealed class BindingProxy : Freezable
    {
        public object? Data
        {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        protected override Freezable CreateInstanceCore() => new BindingProxy();

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    }
}
