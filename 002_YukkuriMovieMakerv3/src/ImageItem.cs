/*
 * Holds the editable settings of an image item: position, zoom, opacity, fades, rotation, reversal
 * and the path of the image file. Each setting follows the same pattern. A private field holds the
 * value, and the setter hands any real change to the base PropertySetter together with the old
 * value, the new value and the property name. The field itself is only written inside the delegate
 * that PropertySetter receives, and that delegate also raises the change notification. GetClone
 * and CopyToClone produce a field-by-field copy, and DeepEquals compares two items value by value,
 * including the shared members of CommonItem.
 */
using System;
using System.IO;
using System.ComponentModel;

namespace YukkuriMovieMaker_v3
{
	/// <summary>
	/// Timeline item for a still image; Header and ToolTip are derived from FilePath, and the
	/// remaining members are independent settings with a value, an optional nullable companion and
	/// an AnimationMode.
	/// </summary>
	public class ImageItem : CommonItem
	{
		/// <summary>
		/// Backing field for DrawX; like every field here it starts at the value named in its
		/// DefaultValue attribute, so serializers that honour that attribute can skip it while
		/// unchanged.
		/// </summary>
		private double drawX = 0;
		[DefaultValue(0d)]
		public double DrawX
		{
			get
			{
				return this.drawX;
			}
			set
			{
				// Assigning the current value returns without calling PropertySetter, so a no-op
				// set raises no notification.
				if (this.drawX != value)
				{
					// The field is written only inside this delegate, so whether and when the new
					// value lands is decided by PropertySetter, which also gets the old value, the
					// new value and the name.
					this.PropertySetter<double>(delegate(double _)
					{
						this.drawX = _;
						this.OnPropertyChanged("DrawX");
					}, this.drawX, value, "DrawX");
				}
			}
		}

		private double drawY = 0;
		[DefaultValue(0d)]
		public double DrawY
		{
			get
			{
				return this.drawY;
			}
			set
			{
				if (this.drawY != value)
				{
					this.PropertySetter<double>(delegate(double _)
					{
						this.drawY = _;
						this.OnPropertyChanged("DrawY");
					}, this.drawY, value, "DrawY");
				}
			}
		}

		/// <summary>
		/// Nullable companion to DrawX; null means unset, and the lifted != treats null and null as
		/// equal, so clearing an already-null value does nothing.
		/// </summary>
		private double? drawX2 = null;
		public double? DrawX2
		{
			get
			{
				return this.drawX2;
			}
			set
			{
				if (this.drawX2 != value)
				{
					this.PropertySetter<double?>(delegate(double? _)
					{
						this.drawX2 = _;
						this.OnPropertyChanged("DrawX2");
					}, this.drawX2, value, "DrawX2");
				}
			}
		}
		/// <summary>
		/// Follows the ShouldSerialize naming pattern that XmlSerializer and the component model
		/// consult, so DrawX2 is written out only when it holds a value.
		/// </summary>
		public bool ShouldSerializeDrawX2()
		{
			return this.DrawX2.HasValue;
		}

		private double? drawY2 = null;
		public double? DrawY2
		{
			get
			{
				return this.drawY2;
			}
			set
			{
				if (this.drawY2 != value)
				{
					this.PropertySetter<double?>(delegate(double? _)
					{
						this.drawY2 = _;
						this.OnPropertyChanged("DrawY2");
					}, this.drawY2, value, "DrawY2");
				}
			}
		}
		public bool ShouldSerializeDrawY2()
		{
			return this.DrawY2.HasValue;
		}

		private AnimationMode drawAnm = AnimationMode.None;
		[DefaultValue(AnimationMode.None)]
		public AnimationMode DrawAnm
		{
			get
			{
				return this.drawAnm;
			}
			set
			{
				if (this.drawAnm != value)
				{
					this.PropertySetter<AnimationMode>(delegate(AnimationMode _)
					{
						this.drawAnm = _;
						this.OnPropertyChanged("DrawAnm");
					}, this.drawAnm, value, "DrawAnm");
				}
			}
		}

		/// <summary>
		/// Zoom is kept within 0 to 8 by its setter; the default is 1.
		/// </summary>
		private double zoom = 1d;
		[DefaultValue(1.0)]
		public double Zoom
		{
			get
			{
				return this.zoom;
			}
			set
			{
				// The guard compares the raw input, not the clamped value. For example, with zoom
				// already at 8, setting 12 still reaches PropertySetter with 8 as both old and new
				// value.
				if (this.zoom != value)
				{
					// Clamping: -1 becomes 0, 12 becomes 8, and 2.5 passes unchanged. NaN passes
					// both tests unchanged.
					double value2 = value;
					if (value2 <= 0)
					{
						value2 = 0;
					}
					if (value2 >= 8)
					{
						value2 = 8;
					}
					this.PropertySetter<double>(delegate(double _)
					{
						this.zoom = _;
						this.OnPropertyChanged("Zoom");
					}, this.zoom, value2, "Zoom");
				}
			}
		}

		private double? zoom2 = null;
		public double? Zoom2
		{
			get
			{
				return this.zoom2;
			}
			set
			{
				if (this.zoom2 != value)
				{
					// For a nullable, null <= 0 and null >= 8 are both false, so null passes
					// through unclamped while any value is limited to 0 to 8 as for Zoom.
					double? value2 = value;
					if (value2 <= 0)
					{
						value2 = 0;
					}
					if (value2 >= 8)
					{
						value2 = 8;
					}
					this.PropertySetter<double?>(delegate(double? _)
					{
						this.zoom2 = _;
						this.OnPropertyChanged("Zoom2");
					}, this.zoom2, value2, "Zoom2");
				}
			}
		}
		public bool ShouldSerializeZoom2()
		{
			return this.Zoom2.HasValue;
		}

		private AnimationMode zoomAnm = AnimationMode.None;
		[DefaultValue(AnimationMode.None)]
		public AnimationMode ZoomAnm
		{
			get
			{
				return this.zoomAnm;
			}
			set
			{
				if (this.zoomAnm != value)
				{
					this.PropertySetter<AnimationMode>(delegate(AnimationMode _)
					{
						this.zoomAnm = _;
						this.OnPropertyChanged("ZoomAnm");
					}, this.zoomAnm, value, "ZoomAnm");
				}
			}
		}

		private double opacity = 1d;
		[DefaultValue(1.0)]
		public double Opacity
		{
			get
			{
				return this.opacity;
			}
			set
			{
				if (this.opacity != value)
				{
					this.PropertySetter<double>(delegate(double _)
					{
						this.opacity = _;
						this.OnPropertyChanged("Opacity");
					}, this.opacity, value, "Opacity");
				}
			}
		}

		private double? opacity2 = null;
		public double? Opacity2
		{
			get
			{
				return this.opacity2;
			}
			set
			{
				if (this.opacity2 != value)
				{
					this.PropertySetter<double?>(delegate(double? _)
					{
						this.opacity2 = _;
						this.OnPropertyChanged("Opacity2");
					}, this.opacity2, value, "Opacity2");
				}
			}
		}
		public bool ShouldSerializeOpacity2()
		{
			return this.Opacity2.HasValue;
		}

		private AnimationMode opacityAnm = AnimationMode.None;
		[DefaultValue(AnimationMode.None)]
		public AnimationMode OpacityAnm
		{
			get
			{
				return this.opacityAnm;
			}
			set
			{
				if (this.opacityAnm != value)
				{
					this.PropertySetter<AnimationMode>(delegate(AnimationMode _)
					{
						this.opacityAnm = _;
						this.OnPropertyChanged("OpacityAnm");
					}, this.opacityAnm, value, "OpacityAnm");
				}
			}
		}

		private double fadeIn = 0;
		[DefaultValue(0d)]
		public double FadeIn
		{
			get
			{
				return this.fadeIn;
			}
			set
			{
				if (this.fadeIn != value)
				{
					this.PropertySetter<double>(delegate(double _)
					{
						this.fadeIn = _;
						this.OnPropertyChanged("FadeIn");
					}, this.fadeIn, value, "FadeIn");
				}
			}
		}

		private double fadeOut = 0;
		[DefaultValue(0d)]
		public double FadeOut
		{
			get
			{
				return this.fadeOut;
			}
			set
			{
				if (this.fadeOut != value)
				{
					this.PropertySetter<double>(delegate(double _)
					{
						this.fadeOut = _;
						this.OnPropertyChanged("FadeOut");
					}, this.fadeOut, value, "FadeOut");
				}
			}
		}

		/// <summary>
		/// Plain on/off setting with no nullable companion or animation mode; the default is false.
		/// </summary>
		private bool isReversed = false;
		[DefaultValue(false)]
		public bool IsReversed
		{
			get
			{
				return this.isReversed;
			}
			set
			{
				if (this.isReversed != value)
				{
					this.PropertySetter<bool>(delegate(bool _)
					{
						this.isReversed = _;
						this.OnPropertyChanged("IsReversed");
					}, this.isReversed, value, "IsReversed");
				}
			}
		}

		private double rotationAngle = 0;
		[DefaultValue(0d)]
		public double RotationAngle
		{
			get
			{
				return this.rotationAngle;
			}
			set
			{
				if (this.rotationAngle != value)
				{
					this.PropertySetter<double>(delegate(double _)
					{
						this.rotationAngle = _;
						this.OnPropertyChanged("RotationAngle");
					}, this.rotationAngle, value, "RotationAngle");
				}
			}
		}

		private double? rotationAngle2 = null;
		public double? RotationAngle2
		{
			get
			{
				return this.rotationAngle2;
			}
			set
			{
				if (this.rotationAngle2 != value)
				{
					this.PropertySetter<double?>(delegate(double? _)
					{
						this.rotationAngle2 = _;
						this.OnPropertyChanged("RotationAngle2");
					}, this.rotationAngle2, value, "RotationAngle2");
				}
			}
		}
		public bool ShouldSerializeRotationAngle2()
		{
			return this.RotationAngle2.HasValue;
		}

		private AnimationMode rotationAngleAnm = AnimationMode.None;
		[DefaultValue(AnimationMode.None)]
		public AnimationMode RotationAngleAnm
		{
			get
			{
				return this.rotationAngleAnm;
			}
			set
			{
				if (this.rotationAngleAnm != value)
				{
					this.PropertySetter<AnimationMode>(delegate(AnimationMode _)
					{
						this.rotationAngleAnm = _;
						this.OnPropertyChanged("RotationAngleAnm");
					}, this.rotationAngleAnm, value, "RotationAngleAnm");
				}
			}
		}

		/// <summary>
		/// Starts as an empty string, not null; Header treats both the same way.
		/// </summary>
		private string filePath = "";
		[DefaultValue("")]
		public string FilePath
		{
			get
			{
				return this.filePath;
			}
			set
			{
				if (this.filePath != value)
				{
					this.PropertySetter<string>(delegate(string _)
					{
						this.filePath = _;
						this.OnPropertyChanged("FilePath");
						// Header and ToolTip are computed from filePath, so their notifications
						// are raised here; without them, bound views would keep showing the old
						// name.
						this.OnPropertyChanged("Header");
						this.OnPropertyChanged("ToolTip");
					}, this.filePath, value, "FilePath");
				}
			}
		}

		public override string Header
		{
			get
			{
				// With no path the header is a fixed label; otherwise only the file name is shown,
				// e.g. "C:\pics\a.png" gives "a.png".
				if (this.filePath == null || this.filePath == "")
				{
					return "画像ファイル";
				}
				return Path.GetFileName(this.filePath) ?? "";
			}
		}

		public override string ToolTip
		{
			get
			{
				// Prefixes the full path with a fixed label; an empty path leaves only the label
				// and separator.
				return "画像 / " + this.filePath;
			}
		}

		public ImageItem() : base()
		{
		}

		/// <summary>
		/// Creates a fresh ImageItem and lets CopyToClone fill it, so the copy takes its type from
		/// this class and its values from this instance.
		/// </summary>
		public override CommonItem GetClone()
		{
			CommonItem item = new ImageItem();
			this.CopyToClone(item);
			return item;
		}
		protected override void CopyToClone(CommonItem clone)
		{
			// The base copies the shared CommonItem state first; the image-specific fields are
			// added afterwards.
			base.CopyToClone(clone);
			// The cast throws InvalidCastException if clone is not an ImageItem; GetClone always
			// passes one.
			ImageItem item = (ImageItem)clone;
			// Fields are written directly, bypassing the setters, so the copy raises no
			// notifications, calls no PropertySetter and does not reapply the Zoom clamp.
			item.drawX = this.drawX;
			item.drawY = this.drawY;
			item.drawX2 = this.drawX2;
			item.drawY2 = this.drawY2;
			item.drawAnm = this.drawAnm;
			item.zoom = this.zoom;
			item.zoom2 = this.zoom2;
			item.zoomAnm = this.zoomAnm;
			item.opacity = this.opacity;
			item.opacity2 = this.opacity2;
			item.opacityAnm = this.opacityAnm;
			item.fadeIn = this.fadeIn;
			item.fadeOut = this.fadeOut;
			item.isReversed = this.isReversed;
			item.rotationAngle = this.rotationAngle;
			item.rotationAngle2 = this.rotationAngle2;
			item.rotationAngleAnm = this.rotationAngleAnm;
			item.filePath = this.filePath;
		}

		public override bool DeepEquals(object obj)
		{
			// Equality here is by value across the base timeline members and every image setting.
			// The double comparisons use !=, so a NaN field makes two items unequal.
			if (obj is ImageItem)
			{
				ImageItem item = obj as ImageItem;
				if (item.DoubleItemEnd != this.DoubleItemEnd) return false;
				if (item.DoubleItemOffset != this.DoubleItemOffset) return false;
				if (item.DoubleTimelineX != this.DoubleTimelineX) return false;
				if (item.DrawX != this.DrawX) return false;
				if (item.DrawY != this.DrawY) return false;
				if (item.DrawX2 != this.DrawX2) return false;
				if (item.DrawY2 != this.DrawY2) return false;
				if (item.DrawAnm != this.DrawAnm) return false;
				if (item.FilePath != this.FilePath) return false;
				if (item.FootColor != this.FootColor) return false;
				if (item.HeadColor != this.HeadColor) return false;
				// Header is derived from FilePath, so this check follows from the one above it.
				if (item.Header != this.Header) return false;
				if (item.Opacity != this.Opacity) return false;
				if (item.Opacity2 != this.Opacity2) return false;
				if (item.OpacityAnm != this.OpacityAnm) return false;
				if (item.FadeIn != this.FadeIn) return false;
				if (item.FadeOut != this.FadeOut) return false;
				if (item.SpeedRate != this.SpeedRate) return false;
				if (item.TimelineY != this.TimelineY) return false;
				if (item.Zoom != this.Zoom) return false;
				if (item.Zoom2 != this.Zoom2) return false;
				if (item.ZoomAnm != this.ZoomAnm) return false;
				if (item.IsReversed != this.IsReversed) return false;
				if (item.RotationAngle != this.RotationAngle) return false;
				if (item.RotationAngle2 != this.RotationAngle2) return false;
				if (item.RotationAngleAnm != this.RotationAngleAnm) return false;
				if (item.IsLocked != this.IsLocked) return false;
				if (item.IsShownOver != this.IsShownOver) return false;
				if (item.OverThan != OverThan) return false;
				return true;
			}
			// Any object that is not an ImageItem, including null, is handed to the base Equals
			// rather than compared field by field.
			return base.Equals(obj);
		}
		/// <summary>
		/// Returns the base hash, which does not depend on the fields that DeepEquals compares.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
