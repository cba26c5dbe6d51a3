/*
 * Holds the settings for one piece of displayed text as change-notifying properties: position,
 * zoom, opacity, rotation, fades, the text and its font, size, style, colours, and layout flags.
 * Each setter returns early when the value is unchanged. Otherwise it passes PropertySetter an
 * action that writes the backing field and raises OnPropertyChanged, together with the old value,
 * the new value and the property name. The nullable second values are written out only when set,
 * through the ShouldSerialize methods. GetClone copies the backing fields directly, and DeepEquals
 * compares two instances value by value.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// The field initializers near the end set the same starting values that the DefaultValue
    /// attributes declare, so a new instance begins at those defaults. Font, TextColor and
    /// StyleColor carry no DefaultValue attribute; their starting values come only from the
    /// initializers.
    /// </summary>
    public class JimakuSetting : UndoRedoSettingBase
    {
        [DefaultValue(true)]
        public bool Precision
        {
            get => precision;
            set
            {
                // Returning here keeps an unchanged assignment from reaching PropertySetter and
                // raising PropertyChanged for nothing. Every setter in the class uses this same
                // guard-then-PropertySetter shape.
                if (precision == value) return;
                // The setter never writes the field itself, so the new value takes effect only
                // when PropertySetter runs this action. The current value and the property name
                // are passed alongside it.
                PropertySetter(x =>
                {
                    precision = x;
                    OnPropertyChanged(nameof(Precision));
                }, precision, value, nameof(Precision));
            }
        }

        [DefaultValue(true)]
        public bool Soft
        {
            get => soft;
            set
            {
                if (soft == value) return;
                PropertySetter(x =>
                {
                    soft = x;
                    OnPropertyChanged(nameof(Soft));
                }, soft, value, nameof(Soft));
            }
       }

        [DefaultValue(false)]
        public bool Monospace
        {
            get => monospace;
            set
            {
                if (monospace == value) return;
                PropertySetter(x =>
                {
                    monospace = x;
                    OnPropertyChanged(nameof(Monospace));
                }, monospace, value, nameof(Monospace));
            }
        }

        [DefaultValue(0.0)]
        public double Spacing_x
        {
            get => spacing_x;
            set
            {
                // For doubles, == is false when either side is NaN, so assigning NaN to a property
                // that already holds NaN still goes through PropertySetter.
                if (spacing_x == value) return;
                PropertySetter(x =>
                {
                    spacing_x = x;
                    OnPropertyChanged(nameof(Spacing_x));
                }, spacing_x, value, nameof(Spacing_x));
            }
        }

        [DefaultValue(0.0)]
        public double Spacing_y
        {
            get => spacing_y;
            set
            {
                if (spacing_y == value) return;
                PropertySetter(x =>
                {
                    spacing_y = x;
                    OnPropertyChanged(nameof(Spacing_y));
                }, spacing_y, value, nameof(Spacing_y));
            }
        }

        [DefaultValue(0.0)]
        public double DrawX
        {
            get => drawX;
            set
            {
                if (drawX == value) return;
                PropertySetter(x =>
                {
                    drawX = x;
                    OnPropertyChanged(nameof(DrawX));
                }, drawX, value, nameof(DrawX));
            }
        }
        /// <summary>
        /// Null means no second value is set. The backing field starts null, and
        /// ShouldSerializeDrawX2 keys off that.
        /// </summary>
        public double? DrawX2
        {
            get => drawX2;
            set
            {
                // Nullable == is lifted: null equals null, and null never equals a number, so both
                // clearing the value and setting it from null get past this check.
                if (drawX2 == value) return;
                PropertySetter(x =>
                {
                    drawX2 = x;
                    OnPropertyChanged(nameof(DrawX2));
                }, drawX2, value, nameof(DrawX2));
            }
        }

        /// <summary>
        /// Follows the ShouldSerialize{Property} naming pattern that serializers and
        /// component-model tooling look up by name. It returns false while DrawX2 is null, so an
        /// unset second value is left out.
        /// </summary>
        public bool ShouldSerializeDrawX2()
        {
            return DrawX2.HasValue;
        }

        [DefaultValue(0.0)]
        public double DrawY
        {
            get => drawY;
            set
            {
                if (drawY == value) return;
                PropertySetter(x =>
                {
                    drawY = x;
                    OnPropertyChanged(nameof(DrawY));
                }, drawY, value, nameof(DrawY));
            }
        }
        public double? DrawY2
        {
            get => drawY2;
            set
            {
                if (drawY2 == value) return;
                PropertySetter(x =>
                {
                    drawY2 = x;
                    OnPropertyChanged(nameof(DrawY2));
                }, drawY2, value, nameof(DrawY2));
            }
        }

        /// <summary>
        /// Same pattern as ShouldSerializeDrawX2: DrawY2 is written only when it holds a value.
        /// </summary>
        public bool ShouldSerializeDrawY2()
        {
            return DrawY2.HasValue;
        }

        [DefaultValue(AnimationMode.None)]
        public AnimationMode DrawAnm
        {
            get => drawAnm;
            set
            {
                if (drawAnm == value) return;
                PropertySetter(x =>
                {
                    drawAnm = x;
                    OnPropertyChanged(nameof(DrawAnm));
                }, drawAnm, value, nameof(DrawAnm));
            }
        }

        /// <summary>
        /// The default zoom of 1.0 matches the initializer on the zoom field, so a fresh instance
        /// and the declared default agree.
        /// </summary>
        [DefaultValue(1.0)]
        public double Zoom
        {
            get => zoom;
            set
            {
                if (zoom == value) return;
                PropertySetter(x =>
                {
                    zoom = x;
                    OnPropertyChanged(nameof(Zoom));
                }, zoom, value, nameof(Zoom));
            }
        }
        public double? Zoom2
        {
            get => zoom2;
            set
            {
                if (zoom2 == value) return;
                PropertySetter(x =>
                {
                    zoom2 = x;
                    OnPropertyChanged(nameof(Zoom2));
                }, zoom2, value, nameof(Zoom2));
            }
        }

        /// <summary>
        /// Zoom2 is serialized only when non-null, like the other second values.
        /// </summary>
        public bool ShouldSerializeZoom2()
        {
            return Zoom2.HasValue;
        }

        [DefaultValue(AnimationMode.None)]
        public AnimationMode ZoomAnm
        {
            get => zoomAnm;
            set
            {
                if (zoomAnm == value) return;
                PropertySetter(x =>
                {
                    zoomAnm = x;
                    OnPropertyChanged(nameof(ZoomAnm));
                }, zoomAnm, value, nameof(ZoomAnm));
            }
        }

        [DefaultValue(AutoResize.None) ]
        public AutoResize AutoResize
        {
            get => autoResize;
            set
            {
                if (autoResize == value) return;
                PropertySetter(x =>
                {
                    autoResize = x;
                    OnPropertyChanged(nameof(AutoResize));
                }, autoResize, value, nameof(AutoResize));
            }
        }

        /// <summary>
        /// The declared default of 10.0 matches the autoResizeMargin initializer. No range is
        /// enforced, so zero or negative margins are stored as given.
        /// </summary>
        [DefaultValue(10.0)]
        public double AutoResizeMargin
        {
            get => autoResizeMargin;
            set
            {
                if (autoResizeMargin == value) return;
                PropertySetter(x =>
                {
                    autoResizeMargin = x;
                    OnPropertyChanged(nameof(AutoResizeMargin));
                }, autoResizeMargin, value, nameof(AutoResizeMargin));
            }
        }

        /// <summary>
        /// Opacity defaults to 1.0, matching its field initializer. Like the other doubles, it is
        /// stored without clamping.
        /// </summary>
        [DefaultValue(1.0)]
        public double Opacity
        {
            get => opacity;
            set
            {
                if (opacity == value) return;
                PropertySetter(x =>
                {
                    opacity = x;
                    OnPropertyChanged(nameof(Opacity));
                }, opacity, value, nameof(Opacity));
            }
        }
        public double? Opacity2
        {
            get => opacity2;
            set
            {
                if (opacity2 == value) return;
                PropertySetter(x =>
                {
                    opacity2 = x;
                    OnPropertyChanged(nameof(Opacity2));
                }, opacity2, value, nameof(Opacity2));
            }
        }

        /// <summary>
        /// Opacity2 is serialized only when it has a value.
        /// </summary>
        public bool ShouldSerializeOpacity2()
        {
            return Opacity2.HasValue;
        }

        [DefaultValue(AnimationMode.None)]
        public AnimationMode OpacityAnm
        {
            get => opacityAnm;
            set
            {
                if (opacityAnm == value) return;
                PropertySetter(x =>
                {
                    opacityAnm = x;
                    OnPropertyChanged(nameof(OpacityAnm));
                }, opacityAnm, value, nameof(OpacityAnm));
            }
        }

        /// <summary>
        /// FadeIn and FadeOut default to 0.0 through the field's zero default, not through an
        /// explicit initializer.
        /// </summary>
        [DefaultValue(0.0)]
        public double FadeIn
        {
            get => fadeIn;
            set
            {
                if (fadeIn == value) return;
                PropertySetter(x =>
                {
                    fadeIn = x;
                    OnPropertyChanged(nameof(FadeIn));
                }, fadeIn, value, nameof(FadeIn));
            }
        }

        [DefaultValue(0.0)]
        public double FadeOut
        {
            get => fadeOut;
            set
            {
                if (fadeOut == value) return;
                PropertySetter(x =>
                {
                    fadeOut = x;
                    OnPropertyChanged(nameof(FadeOut));
                }, fadeOut, value, nameof(FadeOut));
            }
        }

        [DefaultValue(0.0)]
        public double RotationAngle
        {
            get => rotationAngle;
            set
            {
                if (rotationAngle == value) return;
                PropertySetter(x =>
                {
                    rotationAngle = x;
                    OnPropertyChanged(nameof(RotationAngle));
                }, rotationAngle, value, nameof(RotationAngle));
            }
        }
        public double? RotationAngle2
        {
            get => rotationAngle2;
            set
            {
                if (rotationAngle2 == value) return;
                PropertySetter(x =>
                {
                    rotationAngle2 = x;
                    OnPropertyChanged(nameof(RotationAngle2));
                }, rotationAngle2, value, nameof(RotationAngle2));
            }
        }

        /// <summary>
        /// RotationAngle2 is serialized only when set, like the other nullable seconds.
        /// </summary>
        public bool ShouldSerializeRotationAngle2()
        {
            return RotationAngle2.HasValue;
        }

        [DefaultValue(AnimationMode.None)]
        public AnimationMode RotationAngleAnm
        {
            get => rotationAngleAnm;
            set
            {
                if (rotationAngleAnm == value) return;
                PropertySetter(x =>
                {
                    rotationAngleAnm = x;
                    OnPropertyChanged(nameof(RotationAngleAnm));
                }, rotationAngleAnm, value, nameof(RotationAngleAnm));
            }
        }

        /// <summary>
        /// The text field starts as an empty string, but the setter accepts null. String ==
        /// compares contents, so assigning an equal string built separately returns early.
        /// </summary>
        [DefaultValue("")]
        public string Text 
        { 
            get => text;
            set
            {
                if (text == value) return;
                PropertySetter(x =>
                {
                    text = x;
                    OnPropertyChanged(nameof(Text));
                }, text, value, nameof(Text));
            }
        }

        /// <summary>
        /// The starting font name comes only from the field initializer; there is no DefaultValue
        /// attribute to declare it.
        /// </summary>
        public string Font 
        {
            get => font;
            set
            {
                if (font == value) return;
                PropertySetter(x =>
                {
                    font = x;
                    OnPropertyChanged(nameof(Font));
                }, font, value, nameof(Font));
            }
        }

        [DefaultValue(34)]
        public int Size 
        {
            get => size;
            set
            {
                // The equality check uses the raw incoming value, before clamping. For example,
                // with size at 256, assigning 300 passes this check and is then clamped back to
                // 256.
                if (size == value) return;
                // Values are clamped into 0..256 before storing. For example, -5 becomes 0, 300
                // becomes 256, and 34 is stored unchanged. The clamped value, not the caller's, is
                // what PropertySetter receives.
                int clamped = value;
                if (clamped <= 0) clamped = 0;
                if (clamped >= 256) clamped = 256;
                PropertySetter(x =>
                {
                    size = x;
                    OnPropertyChanged(nameof(Size));
                }, size, clamped, nameof(Size));
            }
        }

        /// <summary>
        /// The default Border matches the style field initializer.
        /// </summary>
        [DefaultValue(TextStyle.Border)]
        public TextStyle Style 
        {
            get => style;
            set
            {
                if (style == value) return;
                PropertySetter(x =>
                {
                    style = x;
                    OnPropertyChanged(nameof(Style));
                }, style, value, nameof(Style));
            }
        }

        [DefaultValue(PosBase.CenterCenter)]
        public PosBase PosBase 
        {
            get => posBase;
            set
            {
                if (posBase == value) return;
                PropertySetter(x =>
                {
                    posBase = x;
                    OnPropertyChanged(nameof(PosBase));
                }, posBase, value, nameof(PosBase));
            }
        }

        /// <summary>
        /// Color is a struct, so == compares colour values, not references, and the early return
        /// fires for any equal colour.
        /// </summary>
        public Color TextColor 
        {
            get => textColor;
            set
            {
                if (textColor == value) return;
                PropertySetter(x =>
                {
                    textColor = x;
                    OnPropertyChanged(nameof(TextColor));
                }, textColor, value, nameof(TextColor));
            }
        }

        /// <summary>
        /// StyleColor starts black and TextColor starts white, from the field initializers.
        /// </summary>
        public Color StyleColor 
        {
            get => styleColor;
            set
            {
                if (styleColor == value) return;
                PropertySetter(x =>
                {
                    styleColor = x;
                    OnPropertyChanged(nameof(StyleColor));
                }, styleColor, value, nameof(StyleColor));
            }
        }

        [DefaultValue(false)]
        public bool IsBold 
        {
            get => isBold;
            set
            {
                if (isBold == value) return;
                PropertySetter(x =>
                {
                    isBold = x;
                    OnPropertyChanged(nameof(IsBold));
                }, isBold, value, nameof(IsBold));
            }
        }

        [DefaultValue(false) ]
        public bool IsItalic 
        {
            get => isItalic;
            set
            {
                if (isItalic == value) return;
                PropertySetter(x =>
                {
                    isItalic = x;
                    OnPropertyChanged(nameof(IsItalic));
                }, isItalic, value, nameof(IsItalic));
            }
        }

        /// <summary>
        /// Builds the copy by setting private fields in an object initializer, bypassing every
        /// setter. No PropertySetter call or PropertyChanged event happens for the new instance,
        /// and Size is not re-clamped; it copies a value that was already clamped. Strings and
        /// Colors are copied as values or shared immutable references, so the clone has no mutable
        /// state in common with this instance.
        /// </summary>
        public JimakuSetting GetClone()
        {
            // filePath is copied here but has no public property in this class.
            return new JimakuSetting()
            {
                drawX = this.drawX,
                drawY = this.drawY,
                drawX2 = drawX2,
                drawY2 = drawY2,
                drawAnm = drawAnm,
                rotationAngle = rotationAngle,
                rotationAngle2 = rotationAngle2,
                rotationAngleAnm = rotationAngleAnm,
                zoom = zoom,
                zoom2 = zoom2,
                zoomAnm = zoomAnm,
                autoResize = autoResize,
                autoResizeMargin = autoResizeMargin,
                opacity = opacity,
                opacity2 = opacity2,
                opacityAnm = opacityAnm,
                fadeIn = fadeIn,
                fadeOut = fadeOut,
                filePath = filePath,
                font = font,
                text = text,
                size = size,
                style = style,
                posBase = posBase,
                textColor = textColor,
                styleColor = styleColor,
                isBold = isBold,
                isItalic = isItalic,
                precision = precision,
                soft = soft,
                monospace = monospace,
                spacing_x = spacing_x,
                spacing_y = spacing_y
            };
        }

        /// <summary>
        /// Backing fields for the properties above. Each property's getter returns its field
        /// directly, and its setter changes the field only through the PropertySetter action.
        /// </summary>
        private double zoom = 1;
        private AnimationMode zoomAnm;
        /// <summary>
        /// The nullable second values start null, so the ShouldSerialize methods return false until
        /// one is assigned.
        /// </summary>
        private double? zoom2 = null;
        private AutoResize autoResize;
        private double autoResizeMargin = 10;

        /// <summary>
        /// drawX and drawY have no initializer, so they start at 0.0, which matches their declared
        /// DefaultValue.
        /// </summary>
        private double drawX;
        private double drawY;
        private double? drawX2 = null;
        private double? drawY2 = null;
        private AnimationMode drawAnm;

        private double opacity = 1;
        private AnimationMode opacityAnm;
        private double? opacity2 = null;
        private double fadeIn;
        private double fadeOut;

        private double rotationAngle;
        private double? rotationAngle2 = null;
        private AnimationMode rotationAngleAnm;

        private string filePath = "";
        private string text  = "";
        /// <summary>
        /// The starting Font value is set here only.
        /// </summary>
        private string font = "MS UI Gothic";
        /// <summary>
        /// 34 lies inside the 0..256 range the Size setter enforces.
        /// </summary>
        private int size = 34;
        private TextStyle style = TextStyle.Border;
        private PosBase posBase = PosBase.CenterCenter;
        private Color textColor = Colors.White;
        private Color styleColor = Colors.Black;

        private bool isBold;
        private bool isItalic;
        /// <summary>
        /// precision and soft start true to match their DefaultValue(true) attributes. The other
        /// bools start false through the default.
        /// </summary>
        private bool precision = true;
        private bool soft = true;

        private bool monospace;
        private double spacing_x;
        private double spacing_y;

        /// <summary>
        /// Compares every property value in turn and returns false at the first mismatch. It is a
        /// separate method, not an override of Equals, so collections and == keep using the base
        /// equality.
        /// </summary>
        public bool DeepEquals(object obj)
        {
            // The pattern match fails for null and for any other type, so those cases fall to the
            // base class's Equals.
            if(obj is JimakuSetting j)
            {
                if (j.DrawX != this.DrawX)
                    return false;
                if (j.DrawY != this.DrawY)
                    return false;
                // Lifted nullable != treats two nulls as equal and null versus any number as
                // different. For example, DrawX2 null against 0.0 returns false.
                if (j.DrawX2 != this.DrawX2)
                    return false;
                if (j.DrawY2 != this.DrawY2)
                    return false;

                // Reads the field rather than the DrawAnm property, which gives the same result
                // because the getter returns the field unchanged.
                if (j.drawAnm != this.drawAnm)
                    return false;

                // String != compares contents, so two settings whose fonts are separate but equal
                // strings still match here.
                if (j.Font != this.Font)
                    return false;
                if (j.IsBold != this.IsBold)
                    return false;
                if (j.IsItalic != this.IsItalic)
                    return false;
                if (j.PosBase != this.PosBase)
                    return false;
                // Both sides hold already-clamped sizes, so two settings that were each assigned
                // an out-of-range value can match. For example, one assigned 300 and one assigned
                // 256 both hold 256.
                if (j.Size != this.Size)
                    return false;
                if (j.Style != this.Style)
                    return false;
                if (j.StyleColor != this.StyleColor)
                    return false;
                if (j.Text != this.Text)
                    return false;
                if (j.TextColor != this.TextColor)
                    return false;

                if (j.RotationAngle != this.RotationAngle)
                    return false;
                if (j.RotationAngle2 != this.RotationAngle2)
                    return false;
                if (j.RotationAngleAnm != this.RotationAngleAnm)
                    return false;

                // A NaN on either side makes != true, so an instance holding NaN in any compared
                // double is never DeepEquals to itself.
                if (j.Opacity != this.Opacity)
                    return false;
                if (j.Opacity2 != this.Opacity2)
                    return false;
                if (j.OpacityAnm != this.OpacityAnm)
                    return false;

                if (j.Zoom != this.Zoom)
                    return false;
                if (j.Zoom2 != this.Zoom2)
                    return false;
                if (j.ZoomAnm != this.ZoomAnm)
                    return false;
                if(j.AutoResize != this.AutoResize)
                    return false;
                if (j.AutoResizeMargin != this.AutoResizeMargin)
                    return false;

                if (j.FadeIn != this.FadeIn)
                    return false;
                if (j.FadeOut != this.FadeOut)
                    return false;

                // Precision, Soft and Monospace are compared even though GetClone is the only
                // other place that touches them together.
                if (j.Precision != this.Precision)
                    return false;

                if (j.Soft != this.Soft)
                    return false;
                if (j.Monospace != this.Monospace)
                    return false;
                if (j.Spacing_x != this.Spacing_x)
                    return false;
                if (j.Spacing_y != this.Spacing_y)
                    return false;
                // Reaching this line means every compared value matched. filePath is not among
                // them, so two settings that differ only in that field count as equal.
                return true;
            }
            else
                return base.Equals(obj);
        }
        /// <summary>
        /// The hash comes from the base class, not from the values DeepEquals compares, so equal
        /// hashes are not implied by DeepEquals returning true.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
