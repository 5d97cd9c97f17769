using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Paprika.Controls
{
	/// <summary>
	/// A wheel of spokes that turns while IsSpinning is set and is not drawn otherwise, so it keeps
	/// its place in the layout. It is drawn in the Foreground brush; without a size it is 24 by 24.
	/// </summary>
	public class SpinningWheel : Control
	{
		private const int SpokeCount = 12;

		public static readonly DependencyProperty IsSpinningProperty = DependencyProperty.Register("IsSpinning", typeof(bool), typeof(SpinningWheel),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, SpinningChanged));

		public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register("Direction", typeof(RotateDirection), typeof(SpinningWheel),
			new FrameworkPropertyMetadata(RotateDirection.CW, SpinningChanged));

		private readonly RotateTransform rotation = new RotateTransform();

		public SpinningWheel()
		{
			RenderTransformOrigin = new Point(0.5, 0.5);
			RenderTransform = rotation;
		}

		public bool IsSpinning
		{
			get { return (bool)GetValue(IsSpinningProperty); }
			set { SetValue(IsSpinningProperty, value); }
		}

		public RotateDirection Direction
		{
			get { return (RotateDirection)GetValue(DirectionProperty); }
			set { SetValue(DirectionProperty, value); }
		}

		/// <summary>
		/// One turn a second while spinning; the animation is removed when it stops.
		/// </summary>
		private static void SpinningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var wheel = (SpinningWheel)d;
			DoubleAnimation animation = null;
			if (wheel.IsSpinning)
			{
				animation = new DoubleAnimation(0, wheel.Direction == RotateDirection.CW ? 360 : -360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
			}
			wheel.rotation.BeginAnimation(RotateTransform.AngleProperty, animation);
		}

		protected override Size MeasureOverride(Size constraint)
		{
			return new Size(Math.Min(24, constraint.Width), Math.Min(24, constraint.Height));
		}

		/// <summary>
		/// Spokes from the middle of the radius to its edge, fading in from the first to the last.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
			if (!IsSpinning)
			{
				return;
			}

			var radius = Math.Min(ActualWidth, ActualHeight) / 2;
			var centre = new Point(ActualWidth / 2, ActualHeight / 2);
			var pen = new Pen(Foreground, radius / 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

			for (int i = 0; i < SpokeCount; i++)
			{
				var angle = 2 * Math.PI * i / SpokeCount;
				var direction = new Vector(Math.Sin(angle), -Math.Cos(angle));
				drawingContext.PushOpacity((i + 1.0) / SpokeCount);
				drawingContext.DrawLine(pen, centre + direction * radius * 0.45, centre + direction * radius * 0.85);
				drawingContext.Pop();
			}
		}
	}
}
