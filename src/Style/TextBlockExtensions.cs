using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LormeLix.Style
{
    /// <summary>
    /// An attached property lets a TextBlock's Inlines, which cannot be bound directly, be supplied
    /// through a binding.
    /// </summary>
    public class TextBlockExtensions : TextBlock
    {
        public static IEnumerable<Inline> GetBindableInlines(DependencyObject obj)
        {
            return (IEnumerable<Inline>)obj.GetValue(BindableInlinesProperty);
        }

        public static void SetBindableInlines(DependencyObject obj, IEnumerable<Inline> value)
        {
            obj.SetValue(BindableInlinesProperty, value);
        }

        public static readonly DependencyProperty BindableInlinesProperty =
            DependencyProperty.RegisterAttached("BindableInlines",
                                                typeof(IEnumerable<Inline>),
                                                typeof(TextBlockExtensions),
                                                new PropertyMetadata(null, OnBindableInlinesChanged));

        /// <summary>
        /// Only TextBlock targets are affected. The old inlines are cleared first, so each new
        /// value replaces the content rather than appending to it, and null just clears it.
        /// </summary>
        private static void OnBindableInlinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textBlock)
            {
                textBlock.Inlines.Clear();
                if (e.NewValue is System.Collections.IEnumerable inlines)
                {
                    textBlock.Inlines.AddRange(inlines);
                }
            }
        }
    }
}
