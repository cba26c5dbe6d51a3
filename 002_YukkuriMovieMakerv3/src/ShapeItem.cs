/*
 * Holds the editable settings of a shape item: position, opacity, fades, rotation, size, aspect,
 * stroke thickness and colour, and the kind of shape. Each setting is a private field behind a
 * property. The setter passes a real change to the base PropertySetter with the old value, new
 * value and name, and that method receives a delegate that writes the field and raises the
 * notification. Most numeric settings come as a trio: a value, a nullable companion that is
 * serialized only when set, and an AnimationMode. GetClone with CopyToClone copies every field
 * directly, and DeepEquals compares the base timeline members and all shape settings by value.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 図のアイテムです。
    /// </summary>
    public class ShapeItem : CommonItem
    {
        /// <summary>
        /// Backing field for DrawX; the DefaultValue attribute records the same 0 so serializers
        /// and designers that honour it can treat an unchanged value as default.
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
                // Setting the current value returns early, so neither PropertySetter nor the
                // change notification runs.
                if (this.drawX != value)
                {
                    // The new value is stored only by this delegate, so PropertySetter controls
                    // whether and when the field changes; the old value and the name travel with
                    // it.
                    this.PropertySetter<double>(delegate (double x)
                    {
                        this.drawX = x;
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
                    this.PropertySetter<double>(delegate (double x)
                     {
                         this.drawY = x;
                         this.OnPropertyChanged("DrawY");
                     }, this.drawY, value, "DrawY");
                }
            }
        }

        /// <summary>
        /// Nullable companion of DrawX; null means unset, and null compared with null counts as
        /// equal in the guard below.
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
                    this.PropertySetter<double?>(delegate (double? x)
                    {
                        this.drawX2 = x;
                        this.OnPropertyChanged("DrawX2");
                    }, this.drawX2, value, "DrawX2");
                }
            }
        }
        /// <summary>
        /// Matches the ShouldSerialize naming pattern consulted by XmlSerializer and the component
        /// model, so a null DrawX2 is omitted from output.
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
                    this.PropertySetter<double?>(delegate (double? x)
                    {
                        this.drawY2 = x;
                        this.OnPropertyChanged("DrawY2");
                    }, this.drawY2, value, "DrawY2");
                }
            }
        }
        public bool ShouldSerializeDrawY2()
        {
            return this.DrawY2.HasValue;
        }

        /// <summary>
        /// Animation mode for the drawing position; it starts at AnimationMode.None.
        /// </summary>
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
                    this.PropertySetter<AnimationMode>(delegate (AnimationMode x)
                    {
                        this.drawAnm = x;
                        this.OnPropertyChanged("DrawAnm");
                    }, this.drawAnm, value, "DrawAnm");
                }
            }
        }

        /// <summary>
        /// Opacity starts at 1. Unlike Zoom in ImageItem, no setter in this class clamps its input,
        /// so any double, including negatives, is passed on as given.
        /// </summary>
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
                // Same early return: reassigning the current opacity raises nothing.
                if (this.opacity != value)
                {
                    this.PropertySetter<double>(delegate (double x)
                    {
                        this.opacity = x;
                        this.OnPropertyChanged("Opacity");
                    }, this.opacity, value, "Opacity");
                }
            }
        }

        /// <summary>
        /// Nullable companion of Opacity, serialized only while it holds a value.
        /// </summary>
        private double? opacity2 = null;
        public double? Opacity2
        {
            get
            {
                return this.opacity2;
            }
            set
            {
                // The lifted != compares values when both are set, and treats null versus a value
                // as a change.
                if (this.opacity2 != value)
                {
                    this.PropertySetter<double?>(delegate (double? x)
                    {
                        this.opacity2 = x;
                        this.OnPropertyChanged("Opacity2");
                    }, this.opacity2, value, "Opacity2");
                }

            }
        }
        /// <summary>
        /// Drives serialization of Opacity2 through the ShouldSerialize naming pattern.
        /// </summary>
        public bool ShouldSerializeOpacity2()
        {
            return this.Opacity2.HasValue;
        }

        /// <summary>
        /// Animation mode for opacity; it starts at AnimationMode.None.
        /// </summary>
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
                    this.PropertySetter<AnimationMode>(delegate (AnimationMode x)
                    {
                        this.opacityAnm = x;
                        this.OnPropertyChanged("OpacityAnm");
                    }, this.opacityAnm, value, "OpacityAnm");
                }
            }
        }

        /// <summary>
        /// Fade-in and fade-out both start at 0 and are stored exactly as given.
        /// </summary>
        private double fadeIn = 0;
        [DefaultValue(0.0)]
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
                    this.PropertySetter<double>(delegate (double x)
                    {
                        this.fadeIn = x;
                        this.OnPropertyChanged("FadeIn");
                    }, this.fadeIn, value, "FadeIn");
                }
            }
        }

        private double fadeOut = 0;
        [DefaultValue(0.0)]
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
                    this.PropertySetter<double>(delegate (double x)
                    {
                        this.fadeOut = x;
                        this.OnPropertyChanged("FadeOut");
                    }, this.fadeOut, value, "FadeOut");
                }
            }
        }

        /// <summary>
        /// Rotation angle starts at 0 and forms the same value, nullable companion and mode trio as
        /// the other animatable settings.
        /// </summary>
        private double rotationAngle = 0;
        [DefaultValue(0.0)]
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
                    this.PropertySetter<double>(delegate (double x)
                    {
                        this.rotationAngle = x;
                        this.OnPropertyChanged("RotationAngle");
                    }, this.rotationAngle, value, "RotationAngle");
                }
            }
        }

        /// <summary>
        /// Nullable companion of RotationAngle; null means unset.
        /// </summary>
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
                    this.PropertySetter<double?>(delegate (double? x)
                    {
                        this.rotationAngle2 = x;
                        this.OnPropertyChanged("RotationAngle2");
                    }, this.rotationAngle2, value, "RotationAngle2");
                }
            }
        }
        /// <summary>
        /// Writes RotationAngle2 out only when it holds a value.
        /// </summary>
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
                    this.PropertySetter<AnimationMode>(delegate (AnimationMode x)
                    {
                        this.rotationAngleAnm = x;
                        this.OnPropertyChanged("RotationAngleAnm");
                    }, this.rotationAngleAnm, value, "RotationAngleAnm");
                }
            }
        }

        /// <summary>
        /// Size starts at 100, matching its DefaultValue attribute, so an unchanged size can be
        /// skipped by serializers that honour the attribute.
        /// </summary>
        private double size = 100d;
        [DefaultValue(100.0)]
        public double Size
        {
            get
            {
                return this.size;
            }
            set
            {
                // Assigning the current size returns without calling PropertySetter.
                if (this.size != value)
                {
                    this.PropertySetter<double>(delegate (double x)
                    {
                        this.size = x;
                        this.OnPropertyChanged("Size");
                    }, this.size, value, "Size");
                }
            }
        }

        /// <summary>
        /// Nullable companion of Size; setting it to null clears it, and the guard treats two nulls
        /// as equal.
        /// </summary>
        private double? size2 = null;
        public double? Size2
        {
            get
            {
                return this.size2;
            }
            set
            {
                if (this.size2 != value)
                {
                    this.PropertySetter<double?>(delegate (double? x)
                    {
                        this.size2 = x;
                        this.OnPropertyChanged("Size2");
                    }, this.size2, value, "Size2");
                }
            }
        }
        /// <summary>
        /// Keeps Size2 out of serialized output while it is null.
        /// </summary>
        public bool ShouldSerializeSize2()
        {
            return this.Size2.HasValue;
        }

        /// <summary>
        /// Animation mode for size; it starts at AnimationMode.None.
        /// </summary>
        private AnimationMode sizeAnm = AnimationMode.None;
        [DefaultValue(AnimationMode.None)]
        public AnimationMode SizeAnm
        {
            get
            {
                return this.sizeAnm;
            }
            set
            {
                if (this.sizeAnm != value)
                {
                    this.PropertySetter<AnimationMode>(delegate (AnimationMode x)
                    {
                        this.sizeAnm = x;
                        this.OnPropertyChanged("SizeAnm");
                    }, this.sizeAnm, value, "SizeAnm");
                }
            }
        }

        /// <summary>
        /// Aspect starts at 0 and is stored without any range check.
        /// </summary>
        private double aspect = 0;
        [DefaultValue(0.0)]
        public double Aspect
        {
            get
            {
                return this.aspect;
            }
            set
            {
                if (this.aspect != value)
                {
                    this.PropertySetter<double>(delegate (double x)
                    {
                        this.aspect = x;
                        this.OnPropertyChanged("Aspect");
                    }, this.aspect, value, "Aspect");
                }
            }
        }

        /// <summary>
        /// Nullable companion of Aspect, following the same null-means-unset rule.
        /// </summary>
        private double? aspect2 = null;
        public double? Aspect2
        {
            get
            {
                return this.aspect2;
            }
            set
            {
                if (this.aspect2 != value)
                {
                    this.PropertySetter<double?>(delegate (double? x)
                    {
                        this.aspect2 = x;
                        this.OnPropertyChanged("Aspect2");
                    }, this.aspect2, value, "Aspect2");
                }
            }
        }
        /// <summary>
        /// Writes Aspect2 out only when it has a value.
        /// </summary>
        public bool ShouldSerializeAspect2()
        {
            return this.Aspect2.HasValue;
        }

        /// <summary>
        /// Animation mode for aspect; it starts at AnimationMode.None.
        /// </summary>
        private AnimationMode aspectAnm = AnimationMode.None;
        [DefaultValue(AnimationMode.None)]
        public AnimationMode AspectAnm
        {
            get
            {
                return this.aspectAnm;
            }
            set
            {
                if (this.aspectAnm != value)
                {
                    this.PropertySetter<AnimationMode>(delegate (AnimationMode x)
                    {
                        this.aspectAnm = x;
                        this.OnPropertyChanged("AspectAnm");
                    }, this.aspectAnm, value, "AspectAnm");
                }
            }
        }

        /// <summary>
        /// Stroke thickness starts at 4000, and the DefaultValue attribute repeats that number so
        /// an untouched thickness counts as default.
        /// </summary>
        private double strokeThickness = 4000d;
        [DefaultValue(4000.0)]
        public double StrokeThickness
        {
            get
            {
                return this.strokeThickness;
            }
            set
            {
                // A repeated value does not reach PropertySetter.
                if (this.strokeThickness != value)
                {
                    this.PropertySetter<double>(delegate (double x)
                    {
                        this.strokeThickness = x;
                        this.OnPropertyChanged("StrokeThickness");
                    }, this.strokeThickness, value, "StrokeThickness");
                }
            }
        }

        /// <summary>
        /// Nullable companion of StrokeThickness, serialized only when set.
        /// </summary>
        private double? strokeThickness2 = null;
        public double? StrokeThickness2
        {
            get
            {
                return this.strokeThickness2;
            }
            set
            {
                if (this.strokeThickness2 != value)
                {
                    this.PropertySetter<double?>(delegate (double? x)
                    {
                        this.strokeThickness2 = x;
                        this.OnPropertyChanged("StrokeThickness2");
                    }, this.strokeThickness2, value, "StrokeThickness2");
                }
            }
        }
        /// <summary>
        /// Drives serialization of StrokeThickness2 through the ShouldSerialize naming pattern.
        /// </summary>
        public bool ShouldSerializeStrokeThickness2()
        {
            return this.StrokeThickness2.HasValue;
        }

        /// <summary>
        /// Animation mode for stroke thickness; it starts at AnimationMode.None.
        /// </summary>
        private AnimationMode strokeThicknessAnm = AnimationMode.None;
        [DefaultValue(AnimationMode.None)]
        public AnimationMode StrokeThicknessAnm
        {
            get
            {
                return this.strokeThicknessAnm;
            }
            set
            {
                if (this.strokeThicknessAnm != value)
                {
                    this.PropertySetter<AnimationMode>(delegate (AnimationMode x)
                    {
                        this.strokeThicknessAnm = x;
                        this.OnPropertyChanged("StrokeThicknessAnm");
                    }, this.strokeThicknessAnm, value, "StrokeThicknessAnm");
                }
            }
        }

        /// <summary>
        /// Stroke colour starts as Colors.White; this is the only setting without a DefaultValue
        /// attribute.
        /// </summary>
        private Color stroke = Colors.White;
        public Color Stroke
        {
            get
            {
                return this.stroke;
            }
            set
            {
                // Color is a value type compared by value, so assigning an equal colour is a
                // no-op.
                if (this.stroke != value)
                {
                    this.PropertySetter<Color>(delegate (Color x)
                    {
                        this.stroke = x;
                        this.OnPropertyChanged("Stroke");
                    }, this.stroke, value, "Stroke");
                }
            }
        }

        /// <summary>
        /// The kind of shape, starting at ShapeType.Quadrilateral; it has no nullable companion or
        /// animation mode.
        /// </summary>
        private ShapeType shapeType = ShapeType.Quadrilateral;
        [DefaultValue(ShapeType.Quadrilateral)]
        public ShapeType ShapeType
        {
            get
            {
                return this.shapeType;
            }
            set
            {
                if (this.shapeType != value)
                {
                    this.PropertySetter<ShapeType>(delegate (ShapeType x)
                    {
                        this.shapeType = x;
                        this.OnPropertyChanged("ShapeType");
                    }, this.shapeType, value, "ShapeType");
                }
            }
        }

        /// <summary>
        /// The header is a fixed label and does not depend on any setting, so no setter raises a
        /// notification for it.
        /// </summary>
        public override string Header
        {
            get
            {
                return "図形";
            }
        }

        /// <summary>
        /// The tooltip is the same fixed label as the header.
        /// </summary>
        public override string ToolTip
        {
            get
            {
                return "図形";
            }
        }

        /// <summary>
        /// Builds a new ShapeItem and fills it through CopyToClone, so the copy has this class's
        /// type and this instance's values.
        /// </summary>
        public override CommonItem GetClone()
        {
            CommonItem item = new ShapeItem();
            this.CopyToClone(item);
            return item;
        }
        /// <summary>
        /// Copies the CommonItem state first, then every shape field; the order of the field
        /// assignments below has no effect.
        /// </summary>
        protected override void CopyToClone(CommonItem clone)
        {
            base.CopyToClone(clone);
            // Throws InvalidCastException for anything but a ShapeItem; GetClone always supplies
            // one.
            ShapeItem item = (ShapeItem)clone;
            // Fields are assigned directly, bypassing the setters, so the clone raises no
            // notifications and PropertySetter is not invoked while it is filled.
            item.aspect = this.aspect;
            item.aspect2 = this.aspect2;
            item.aspectAnm = this.aspectAnm;
            item.drawAnm = this.drawAnm;
            item.drawX = this.drawX;
            item.drawX2 = this.drawX2;
            item.drawY = this.drawY;
            item.drawY2 = this.drawY2;
            item.fadeIn = this.fadeIn;
            item.fadeOut = this.fadeOut;
            item.opacity = this.opacity;
            item.opacity2 = this.opacity2;
            item.opacityAnm = this.opacityAnm;
            item.rotationAngle = this.rotationAngle;
            item.rotationAngle2 = this.rotationAngle2;
            item.rotationAngleAnm = this.rotationAngleAnm;
            item.shapeType = this.shapeType;
            item.size = this.size;
            item.size2 = this.size2;
            item.sizeAnm = this.sizeAnm;
            // Color is a struct, so the clone receives its own copy of the colour value.
            item.stroke = this.stroke;
            item.strokeThickness = this.strokeThickness;
            item.strokeThicknessAnm = this.strokeThicknessAnm;
            item.strokeThickness2 = this.strokeThickness2;
        }

        /// <summary>
        /// Compares the base timeline members and every shape setting by value, returning false at
        /// the first difference.
        /// </summary>
        public override bool DeepEquals(object obj)
        {
            if (obj is ShapeItem)
            {
                ShapeItem item = obj as ShapeItem;
                // These shared timeline members come from CommonItem; they are compared so that
                // two shapes count as equal only if they also sit at the same place and range.
                if (item.DoubleItemEnd != DoubleItemEnd) return false;
                if (item.DoubleItemOffset != DoubleItemOffset) return false;
                if (item.DoubleTimelineX != DoubleTimelineX) return false;
                if (item.FootColor != FootColor) return false;
                if (item.HeadColor != HeadColor) return false;
                // Header is constant for every ShapeItem, so this check never returns false.
                if (item.Header != Header) return false;
                if (item.SpeedRate != SpeedRate) return false;
                if (item.TimelineY != TimelineY) return false;
                if (item.Aspect != Aspect) return false;
                if (item.Aspect2 != Aspect2) return false;
                if (item.AspectAnm != AspectAnm) return false;
                if (item.DrawAnm != DrawAnm) return false;
                if (item.DrawX != DrawX) return false;
                // Nullable members are equal when both are null or both hold the same value.
                if (item.DrawX2 != DrawX2) return false;
                if (item.DrawY != DrawY) return false;
                if (item.DrawY2 != DrawY2) return false;
                if (item.FadeIn != FadeIn) return false;
                if (item.FadeOut != FadeOut) return false;
                if (item.Opacity != Opacity) return false;
                if (item.Opacity2 != Opacity2) return false;
                if (item.OpacityAnm != OpacityAnm) return false;
                if (item.RotationAngle != RotationAngle) return false;
                if (item.RotationAngle2 != RotationAngle2) return false;
                if (item.RotationAngleAnm != RotationAngleAnm) return false;
                // ShapeType is compared together with size, aspect and stroke, so two items that
                // differ only in shape kind are not equal.
                if (item.ShapeType != ShapeType) return false;
                if (item.Size != Size) return false;
                if (item.Size2 != Size2) return false;
                if (item.SizeAnm != SizeAnm) return false;
                // Colours are compared by value, not by reference.
                if (item.Stroke != Stroke) return false;
                if (item.StrokeThickness != StrokeThickness) return false;
                if (item.StrokeThickness2 != StrokeThickness2) return false;
                if (item.StrokeThicknessAnm != StrokeThicknessAnm) return false;
                if (item.IsLocked != IsLocked) return false;
                if (item.IsShownOver != IsShownOver) return false;
                if (item.OverThan != OverThan) return false;
                return true;
            }
            // Anything that is not a ShapeItem, including null, goes to the base Equals rather
            // than the field-by-field comparison.
            return base.Equals(obj);
        }
    }
}
