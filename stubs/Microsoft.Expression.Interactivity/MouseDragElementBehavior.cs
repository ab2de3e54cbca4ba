// Stands in for the Blend SDK's Microsoft.Expression.Interactivity.Layout.MouseDragElementBehavior:
// the left mouse button drags the element it is attached to (through a TranslateTransform). X and
// Y are the element's top-left corner relative to the root of its visual tree (the window);
// setting them moves the element there. DragFinished is raised when the button is released.
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Expression.Interactivity.Core;

namespace Microsoft.Expression.Interactivity.Layout
{
    public class MouseDragElementBehavior : Behavior
    {
        public static readonly DependencyProperty XProperty =
            DependencyProperty.Register("X", typeof(double), typeof(MouseDragElementBehavior), new PropertyMetadata(double.NaN, OnXChanged));

        public static readonly DependencyProperty YProperty =
            DependencyProperty.Register("Y", typeof(double), typeof(MouseDragElementBehavior), new PropertyMetadata(double.NaN, OnYChanged));

        public event MouseEventHandler DragFinished;

        private UIElement _element;
        private TranslateTransform _translate;
        private Point _lastPoint;
        private bool _isDragging;
        private bool _isUpdating;

        public double X
        {
            get { return (double)GetValue(XProperty); }
            set { SetValue(XProperty, value); }
        }

        public double Y
        {
            get { return (double)GetValue(YProperty); }
            set { SetValue(YProperty, value); }
        }

        internal override void Attach(DependencyObject associatedObject)
        {
            _element = (UIElement)associatedObject;
            // Bubbling events: a press that a child button handles does not start a drag.
            _element.MouseLeftButtonDown += OnMouseLeftButtonDown;
            _element.MouseMove += OnMouseMove;
            _element.MouseLeftButtonUp += OnMouseLeftButtonUp;
            _element.LostMouseCapture += OnLostMouseCapture;
        }

        internal override void Detach()
        {
            _element.MouseLeftButtonDown -= OnMouseLeftButtonDown;
            _element.MouseMove -= OnMouseMove;
            _element.MouseLeftButtonUp -= OnMouseLeftButtonUp;
            _element.LostMouseCapture -= OnLostMouseCapture;
            _element = null;
        }

        private static void OnXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behavior = (MouseDragElementBehavior)d;
            if (!behavior._isUpdating && behavior._element != null && !double.IsNaN((double)e.NewValue))
            {
                behavior.Move((double)e.NewValue - behavior.GetPosition().X, 0);
            }
        }

        private static void OnYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behavior = (MouseDragElementBehavior)d;
            if (!behavior._isUpdating && behavior._element != null && !double.IsNaN((double)e.NewValue))
            {
                behavior.Move(0, (double)e.NewValue - behavior.GetPosition().Y);
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _lastPoint = e.GetPosition(GetRoot());
            _isDragging = _element.CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                Point point = e.GetPosition(GetRoot());
                Move(point.X - _lastPoint.X, point.Y - _lastPoint.Y);
                _lastPoint = point;
            }
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                // Ends the drag through OnLostMouseCapture.
                _element.ReleaseMouseCapture();
            }
        }

        private void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDragging && e.OriginalSource == _element)
            {
                _isDragging = false;
                DragFinished?.Invoke(this, e);
            }
        }

        private void Move(double deltaX, double deltaY)
        {
            if (_translate == null)
            {
                _translate = new TranslateTransform();
                Transform current = _element.RenderTransform;
                if (current == null || current == Transform.Identity)
                {
                    _element.RenderTransform = _translate;
                }
                else
                {
                    var group = new TransformGroup();
                    group.Children.Add(current);
                    group.Children.Add(_translate);
                    _element.RenderTransform = group;
                }
            }
            _translate.X += deltaX;
            _translate.Y += deltaY;

            Point position = GetPosition();
            _isUpdating = true;
            X = position.X;
            Y = position.Y;
            _isUpdating = false;
        }

        private Point GetPosition()
        {
            return _element.TransformToAncestor(GetRoot()).Transform(new Point(0, 0));
        }

        private UIElement GetRoot()
        {
            DependencyObject root = _element;
            DependencyObject parent;
            while ((parent = VisualTreeHelper.GetParent(root)) != null)
            {
                root = parent;
            }
            return (UIElement)root;
        }
    }
}
