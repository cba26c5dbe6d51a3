/*
 * Holds the settings for a character object whose images are split into numbered part folders, and
 * keeps a few derived counts in step with those folders on disk. Most settings are nullable values
 * that are written through the base class's PropertySetter and left out of XML while null.
 * Initialize fills the nulls with fixed or random defaults, and Initialize(setting) first merges
 * in another instance's values. Setting SozaiName or calling Initialize triggers
 * ChechCharacterObjectPartsExist, which uses GetPartsMaxnum and GetAllPartsSet to refresh the Max
 * values and AllPartsSet from the character folder. GetClone copies the stored settings without
 * notifications, and DeepEquals compares them value by value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Xml.Serialization;

namespace YukkuriMovieMaker_v3
{
	/// <summary>
	/// キャラクタ立ち絵トラック　オブジェクト 設定値
	/// </summary>
	public class CharacterObjectBaseSetting : UndoRedoSettingBase
	{
		/// <summary>
		/// 素材名
		/// </summary>
		[DefaultValue("")]
		public string SozaiName
		{
			get { return this.sozaiName; }
			set
			{
				// The comparison is by string value, so assigning the same name again skips
				// PropertySetter, and the part folders are not rescanned.
				if (sozaiName != value)
				{
					// The setter never writes the field directly. PropertySetter receives the
					// storing action together with the old value, the new value and the property
					// name, and the folder rescan and notification live inside that action.
					this.PropertySetter(x =>
					{
						this.sozaiName = x;
						// Rescanning here ties the Max values and AllPartsSet to the newly named
						// folder. The scan does nothing until AppSetting.Loaded is true, so names
						// assigned before that leave the previous maxima in place.
						ChechCharacterObjectPartsExist();
						this.OnPropertyChanged(nameof(SozaiName));
					}, this.sozaiName, value, nameof(SozaiName));
				}
			}
		}
		/// <summary>
		/// A single generator shared by every instance. It is created once in the static
		/// constructor and used only to draw blink timings for instances whose values are null.
		/// </summary>
		private static Random rand;
		/// <summary>
		/// 出現エフェクトデフォルト値
		/// </summary>
		public double? StartingEffect
		{
			get { return startingEffect; }
			set
			{
				// This is a lifted nullable comparison. Null equals null, but null differs from 0,
				// so clearing a value that holds 0 still goes through PropertySetter, while
				// assigning null to a null value does nothing.
				if (this.startingEffect != value)
				{
					this.PropertySetter(x =>
					{
						this.startingEffect = x;
						this.OnPropertyChanged(nameof(StartingEffect));
					}, this.startingEffect, value, nameof(StartingEffect));
				}
			}
		}
		/// <summary>
		/// 出現エフェクトデフォルト値(Xml用)
		/// </summary>
		public bool ShouldSerializeStartingEffect() { return this.StartingEffect.HasValue; }

		/// <summary>
		/// 消去エフェクトデフォルト値
		/// </summary>
		public double? EndingEffect
		{
			get { return endingEffect; }
			set
			{
				if (this.endingEffect != value)
				{
					this.PropertySetter(x =>
					{
						this.endingEffect = x;
						this.OnPropertyChanged(nameof(EndingEffect));
					}, this.endingEffect, value, nameof(EndingEffect));
				}
			}
		}
		/// <summary>
		/// 消去エフェクトデフォルト値(Xml用)
		/// </summary>
		public bool ShouldSerializeEndingEffect() { return this.EndingEffect.HasValue; }


		/// <summary>
		/// フユーデフォルト値
		/// </summary>
		public double? HuyuuDo
		{
			get { return huyuuDo; }
			set
			{
				// Like the other nullable settings, an assignment equal to the current value
				// returns early, and no PropertyChanged is raised.
				if (this.huyuuDo != value)
				{
					this.PropertySetter(x =>
					{
						this.huyuuDo = x;
						this.OnPropertyChanged(nameof(HuyuuDo));
					}, this.huyuuDo, value, nameof(HuyuuDo));
				}
			}
		}
		/// <summary>
		/// フユーデフォルト値(Xml用)
		/// </summary>
		public bool ShouldSerializeHuyuuDo() { return this.HuyuuDo.HasValue; }

		/// <summary>
		/// 顔-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxFace
		{
			get { return this.maxFace; }
			set
			{
				// The Max values bypass both PropertySetter and the equality check, so every
				// assignment raises PropertyChanged, even one that keeps the same number. Because
				// they are marked [XmlIgnore], they are never saved and are always recomputed from
				// disk.
				this.maxFace = value;
				this.OnPropertyChanged(nameof(MaxFace));
			}
		}
		/// <summary>
		/// This value stays 0 until a scan runs. For 顔, GetPartsMaxnum returns 0 only when
		/// CommonItem.TargetTimelineItems is null, and otherwise returns at least 1.
		/// </summary>
		private double maxFace = 0;
		/// <summary>
		/// 眉-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxMayu
		{
			get { return this.maxMayu; }
			set
			{
				this.maxMayu = value;
				this.OnPropertyChanged(nameof(MaxMayu));
			}
		}
		private double maxMayu = 0;
		/// <summary>
		/// 目-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxEye
		{
			get { return this.maxEye; }
			set
			{
				this.maxEye = value;
				this.OnPropertyChanged(nameof(MaxEye));
			}
		}
		private double maxEye = 0;
		/// <summary>
		/// 口-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxMouth
		{
			get { return this.maxMouth; }
			set
			{
				this.maxMouth = value;
				this.OnPropertyChanged(nameof(MaxMouth));
			}
		}
		private double maxMouth = 0;
		/// <summary>
		/// 体-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxBody
		{
			get { return this.maxBody; }
			set
			{
				this.maxBody = value;
				this.OnPropertyChanged(nameof(MaxBody));
			}
		}
		/// <summary>
		/// Each Max value is filled by GetPartsMaxnum with the folder name matching its part, for
		/// example 体 for this one.
		/// </summary>
		private double maxBody = 0;
		/// <summary>
		/// 他-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxEtc
		{
			get { return this.maxEtc; }
			set
			{
				this.maxEtc = value;
				this.OnPropertyChanged(nameof(MaxEtc));
			}
		}

		private double maxEtc = 0;
		/// <summary>
		/// 後-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxBack
		{
			get { return this.maxBack; }
			set
			{
				this.maxBack = value;
				this.OnPropertyChanged(nameof(MaxBack));
			}
		}
		private double maxBack = 0;

		/// <summary>
		/// 全-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxAll
		{
			get { return this.maxAll; }
			set
			{
				this.maxAll = value;
				this.OnPropertyChanged(nameof(MaxAll));
			}
		}
		/// <summary>
		/// MaxAll is scanned in the 全 folder, starting from the highest set number in 全\セット.txt. A
		/// set file alone can therefore raise it above the number of images.
		/// </summary>
		private double maxAll = 0;

		/// <summary>
		/// マーク-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxMark
		{
			get { return this.maxMark; }
			set
			{
				this.maxMark = value;
				this.OnPropertyChanged(nameof(MaxMark));
			}
		}
		/// <summary>
		/// MaxMark and MaxAccessory are not read from this character's folders. GetPartsMaxnum
		/// hands both to TimelineUtil before any path is built.
		/// </summary>
		private double maxMark = 0;

		/// <summary>
		/// アクセサリ-最大値
		/// </summary>
		[XmlIgnore]
		public double MaxAccessory
		{
			get { return this.maxAccessory; }
			set
			{
				this.maxAccessory = value;
				this.OnPropertyChanged(nameof(MaxAccessory));
			}
		}
		private double maxAccessory = 0;

		/// <summary>
		/// 全値一括指定のセット
		/// </summary>
		[XmlIgnore]
		public Dictionary<int, COAllPartsSet> AllPartsSet
		{
			get { return this.allPartsSet; }
			set
			{
				// The dictionary is swapped as a whole rather than edited in place, so listeners
				// get one PropertyChanged for each rescan.
				this.allPartsSet = value;
				this.OnPropertyChanged(nameof(AllPartsSet));
			}
		}

		/// <summary>
		/// Keyed by the integer before '=' on each line of 全\セット.txt. It stays empty until
		/// GetAllPartsSet finds that file.
		/// </summary>
		private Dictionary<int, COAllPartsSet> allPartsSet = new Dictionary<int, COAllPartsSet>();

		/// <summary>
		/// 眉デフォルト値
		/// </summary>
		public double? DefMayu
		{
			get { return defMayu; }
			set
			{
				// These are default part indices for the separate face parts. Initialize fills a
				// null one with 0, and DeepEquals compares each of them.
				if (this.defMayu != value)
				{
					this.PropertySetter(x =>
					{
						this.defMayu = x;
						this.OnPropertyChanged(nameof(DefMayu));
					}, this.defMayu, value, nameof(DefMayu));
				}
			}
		}
		/// <summary>
		/// 眉デフォルト値(Xml用)
		/// </summary>
		public bool ShouldSerializeDefMayu() { return this.DefMayu.HasValue; }

		/// <summary>
		/// 目デフォルト値
		/// </summary>
		public double? DefEye
		{
			get { return defEye; }
			set
			{
				if (this.defEye != value)
				{
					this.PropertySetter(x =>
					{
						this.defEye = x;
						this.OnPropertyChanged(nameof(DefEye));
					}, this.defEye, value, nameof(DefEye));
				}
			}
		}
		/// <summary>
		/// 目デフォルト値(Xml用)
		/// </summary>
		public bool ShouldSerializeDefEye() { return this.DefEye.HasValue; }

		/// <summary>
		/// 口デフォルト値
		/// </summary>
		public double? DefMouth
		{
			get { return defMouth; }
			set
			{
				if (this.defMouth != value)
				{
					this.PropertySetter(x =>
					{
						this.defMouth = x;
						this.OnPropertyChanged(nameof(DefMouth));
					}, this.defMouth, value, nameof(DefMouth));
				}
			}
		}
		/// <summary>
		/// 口デフォルト値(Xml用)
		/// </summary>
		public bool ShouldSerializeDefMouth() { return this.DefMouth.HasValue; }

		/// <summary>
		/// 体デフォルト値
		/// </summary>
		public double? DefBody
		{
			get { return defBody; }
			set
			{
				if (this.defBody != value)
				{
					this.PropertySetter(x =>
					{
						this.defBody = x;
						this.OnPropertyChanged(nameof(DefBody));
					}, this.defBody, value, nameof(DefBody));
				}
			}
		}
		/// <summary>
		/// 体デフォルト値(Xml用)
		/// </summary>
		public bool ShouldSerializeDefBody() { return this.DefBody.HasValue; }

		/// <summary>
		/// 他デフォルト値
		/// </summary>
		public double? DefEtc
		{
			get { return defEtc; }
			set
			{
				if (this.defEtc != value)
				{
					this.PropertySetter(x =>
					{
						this.defEtc = x;
						this.OnPropertyChanged(nameof(DefEtc));
					}, this.defEtc, value, nameof(DefEtc));
				}
			}
		}
		/// <summary>
		/// 他デフォルト値(Xml用)
		/// </summary>
		public bool ShouldSerializeDefEtc() { return this.DefEtc.HasValue; }

		/// <summary>
		/// 後デフォルト値
		/// </summary>
		public double? DefBack
		{
			get { return defBack; }
			set
			{
				if (this.defBack != value)
				{
					this.PropertySetter(x =>
					{
						this.defBack = x;
						this.OnPropertyChanged(nameof(DefBack));
					}, this.defBack, value, nameof(DefBack));
				}
			}
		}
		/// <summary>
		/// 後デフォルト値(Xml用)
		/// </summary>
		public bool ShouldSerializeDefBack() { return this.DefBack.HasValue; }


		/// <summary>
		/// 出現エフェクト 位置補正X
		/// </summary>
		public double? StartingEffectX
		{
			get { return this.startingEffectX; }
			set
			{
				// Position offsets for the entry effect. When they are unset, Initialize gives X
				// the value 0 and Y the value -20.
				if (this.startingEffectX != value)
				{
					this.PropertySetter(x =>
					{
						this.startingEffectX = x;
						this.OnPropertyChanged(nameof(StartingEffectX));
					}, this.startingEffectX, value, nameof(StartingEffectX));
				}
			}
		}
		/// <summary>
		/// 出現エフェクト 位置補正X(Xml用)
		/// </summary>
		public bool ShouldSerializeStartingEffectX() { return this.StartingEffectX.HasValue; }

		/// <summary>
		/// 出現エフェクト 位置補正Y
		/// </summary>
		public double? StartingEffectY
		{
			get { return this.startingEffectY; }
			set
			{
				if (this.startingEffectY != value)
				{
					this.PropertySetter(x =>
					{
						this.startingEffectY = x;
						this.OnPropertyChanged(nameof(StartingEffectY));
					}, this.startingEffectY, value, nameof(StartingEffectY));
				}
			}
		}
		/// <summary>
		/// 出現エフェクト 位置補正Y(Xml用)
		/// </summary>
		public bool ShouldSerializeStartingEffectY() { return this.StartingEffectY.HasValue; }

		/// <summary>
		/// 退場エフェクト 位置補正X
		/// </summary>
		public double? EndingEffectX
		{
			get { return this.endingEffectX; }
			set
			{
				if (this.endingEffectX != value)
				{
					this.PropertySetter(x =>
					{
						this.endingEffectX = x;
						this.OnPropertyChanged(nameof(EndingEffectX));
					}, this.endingEffectX, value, nameof(EndingEffectX));
				}
			}
		}
		/// <summary>
		/// 退場エフェクト 位置補正X(Xml用)
		/// </summary>
		public bool ShouldSerializeEndingEffectX() { return this.EndingEffectX.HasValue; }

		/// <summary>
		/// 退場エフェクト 位置補正Y
		/// </summary>
		public double? EndingEffectY
		{
			get { return this.endingEffectY; }
			set
			{
				if (this.endingEffectY != value)
				{
					this.PropertySetter(x =>
					{
						this.endingEffectY = x;
						this.OnPropertyChanged(nameof(EndingEffectY));
					}, this.endingEffectY, value, nameof(EndingEffectY));
				}
			}
		}
		/// <summary>
		/// 退場エフェクト 位置補正Y(Xml用)
		/// </summary>
		public bool ShouldSerializeEndingEffectY() { return this.EndingEffectY.HasValue; }

		/// <summary>
		/// アクセサリー 位置補正X
		/// </summary>
		public double? AccessoryX
		{
			get { return this.accessoryX; }
			set
			{
				// The accessory offsets have no range limits, and each defaults to 0 in
				// Initialize.
				if (this.accessoryX != value)
				{
					this.PropertySetter(x =>
					{
						this.accessoryX = x;
						this.OnPropertyChanged(nameof(AccessoryX));
					}, this.accessoryX, value, nameof(AccessoryX));
				}
			}
		}
		/// <summary>
		/// アクセサリー 位置補正X(Xml用)
		/// </summary>
		public bool ShouldSerializeAccessoryX() { return this.AccessoryX.HasValue; }

		/// <summary>
		/// アクセサリー 位置補正Y
		/// </summary>
		public double? AccessoryY
		{
			get { return this.accessoryY; }
			set
			{
				if (this.accessoryY != value)
				{
					this.PropertySetter(x =>
					{
						this.accessoryY = x;
						this.OnPropertyChanged(nameof(AccessoryY));
					}, this.accessoryY, value, nameof(AccessoryY));
				}
			}
		}
		/// <summary>
		/// アクセサリー 位置補正Y(Xml用)
		/// </summary>
		public bool ShouldSerializeAccessoryY() { return this.AccessoryY.HasValue; }

		/// <summary>
		/// 移動 表示位置X
		/// </summary>
		public double? DrawX
		{
			get { return this.drawX; }
			set
			{
				// Initialize keeps DrawX and DrawY (defaulting them to 0), but always clears
				// DrawX2 and DrawY2.
				if (this.drawX != value)
				{
					this.PropertySetter(x =>
					{
						this.drawX = x;
						this.OnPropertyChanged(nameof(DrawX));
					}, this.drawX, value, nameof(DrawX));
				}
			}
		}
		/// <summary>
		/// 移動 表示位置X(Xml用)
		/// </summary>
		public bool ShouldSerializeDrawX() { return this.DrawX.HasValue; }

		/// <summary>
		/// 移動 表示位置X2
		/// </summary>
		public double? DrawX2
		{
			get { return this.drawX2; }
			set
			{
				if (this.drawX2 != value)
				{
					this.PropertySetter(x =>
					{
						this.drawX2 = x;
						this.OnPropertyChanged(nameof(DrawX2));
					}, this.drawX2, value, nameof(DrawX2));
				}
			}
		}
		/// <summary>
		/// 移動 表示位置X2(Xml用)
		/// </summary>
		public bool ShouldSerializeDrawX2() { return this.DrawX2.HasValue; }

		/// <summary>
		/// 移動 表示位置Y
		/// </summary>
		public double? DrawY
		{
			get { return this.drawY; }
			set
			{
				if (this.drawY != value)
				{
					this.PropertySetter(x =>
					{
						this.drawY = x;
						this.OnPropertyChanged(nameof(DrawY));
					}, this.drawY, value, nameof(DrawY));
				}
			}
		}
		/// <summary>
		/// 移動 表示位置Y(Xml用)
		/// </summary>
		public bool ShouldSerializeDrawY() { return this.DrawY.HasValue; }

		/// <summary>
		/// 移動 表示位置Y2
		/// </summary>
		public double? DrawY2
		{
			get { return this.drawY2; }
			set
			{
				if (this.drawY2 != value)
				{
					this.PropertySetter(x =>
					{
						this.drawY2 = x;
						this.OnPropertyChanged(nameof(DrawY2));
					}, this.drawY2, value, nameof(DrawY2));
				}
			}
		}
		/// <summary>
		/// 移動 表示位置Y2(Xml用)
		/// </summary>
		public bool ShouldSerializeDrawY2() { return this.DrawY2.HasValue; }

		/// <summary>
		/// 移動 動き
		/// </summary>
		[DefaultValue(AnimationMode.None)]
		public AnimationMode DrawAnm
		{
			get { return this.drawAnm; }
			set
			{
				// AnimationMode is a non-nullable enum, so the animation settings have no unset
				// state. Neither Initialize method touches them, and [DefaultValue] keeps None out
				// of the XML.
				if (drawAnm != value)
				{
					this.PropertySetter(x =>
					{
						this.drawAnm = x;
						this.OnPropertyChanged(nameof(DrawAnm));
					}, this.drawAnm, value, nameof(DrawAnm));
				}
			}
		}
		/// <summary>
		/// ズーム 値
		/// </summary>
		public double? Zoom
		{
			get { return this.zoom; }
			set
			{
				if (this.zoom != value)
				{
					// The value is clamped to the range 0..8 before it is stored: 10 becomes 8 and
					// -1 becomes 0. A null value passes through unchanged, because both
					// comparisons with null are false.
					if (value <= 0) value = 0;
					if (value >= 8) value = 8;
					this.PropertySetter(x =>
					{
						this.zoom = x;
						this.OnPropertyChanged(nameof(Zoom));
					}, this.zoom, value, nameof(Zoom));
				}
			}
		}
		/// <summary>
		/// ズーム 値(Xml用)
		/// </summary>
		public bool ShouldSerializeZoom() { return this.Zoom.HasValue; }

		/// <summary>
		/// ズーム 値2
		/// </summary>
		public double? Zoom2
		{
			get { return this.zoom2; }
			set
			{
				if (this.zoom2 != value)
				{
					// This uses the same 0..8 clamp as Zoom. Initialize later sets this second
					// zoom back to null whatever it holds.
					if (value <= 0) value = 0;
					if (value >= 8) value = 8;
					this.PropertySetter(x =>
					{
						this.zoom2 = x;
						this.OnPropertyChanged(nameof(Zoom2));
					}, this.zoom2, value, nameof(Zoom2));
				}
			}
		}
		/// <summary>
		/// ズーム 値2(Xml用)
		/// </summary>
		public bool ShouldSerializeZoom2() { return this.Zoom2.HasValue; }

		/// <summary>
		/// ズーム 動き
		/// </summary>
		[DefaultValue(AnimationMode.None)]
		public AnimationMode ZoomAnm
		{
			get { return this.zoomAnm; }
			set
			{
				if (zoomAnm != value)
				{
					this.PropertySetter(x =>
					{
						this.zoomAnm = x;
						this.OnPropertyChanged(nameof(ZoomAnm));
					}, this.zoomAnm, value, nameof(ZoomAnm));
				}
			}
		}
		/// <summary>
		/// 不透明度 値
		/// </summary>
		public double? Opacity
		{
			get { return this.opacity; }
			set
			{
				// Unlike Zoom, no range is enforced here. Initialize fills a null opacity with 1.
				if (this.opacity != value)
				{
					this.PropertySetter(x =>
					{
						this.opacity = x;
						this.OnPropertyChanged(nameof(Opacity));
					}, this.opacity, value, nameof(Opacity));
				}
			}
		}
		/// <summary>
		/// 不透明度 値(Xml用)
		/// </summary>
		public bool ShouldSerializeOpacity() { return this.Opacity.HasValue; }

		/// <summary>
		/// 不透明度 値2
		/// </summary>
		public double? Opacity2
		{
			get { return this.opacity2; }
			set
			{
				if (this.opacity2 != value)
				{
					this.PropertySetter(x =>
					{
						this.opacity2 = x;
						this.OnPropertyChanged(nameof(Opacity2));
					}, this.opacity2, value, nameof(Opacity2));
				}
			}
		}
		/// <summary>
		/// 不透明度 値2(Xml用)
		/// </summary>
		public bool ShouldSerializeOpacity2() { return this.Opacity2.HasValue; }

		/// <summary>
		/// 不透明度 動作
		/// </summary>
		[DefaultValue(AnimationMode.None)]
		public AnimationMode OpacityAnm
		{
			get { return this.opacityAnm; }
			set
			{
				if (opacityAnm != value)
				{
					this.PropertySetter(x =>
					{
						this.opacityAnm = x;
						this.OnPropertyChanged(nameof(OpacityAnm));
					}, this.opacityAnm, value, nameof(OpacityAnm));
				}
			}
		}
		/// <summary>
		/// 回転
		/// </summary>
		public double? RotationAngle
		{
			get { return this.rotationAngle; }
			set
			{
				if (this.rotationAngle != value)
				{
					this.PropertySetter(x =>
					{
						this.rotationAngle = x;
						this.OnPropertyChanged(nameof(RotationAngle));
					}, this.rotationAngle, value, nameof(RotationAngle));
				}
			}
		}
		/// <summary>
		/// 回転(Xml用)
		/// </summary>
		public bool ShouldSerializeRotationAngle() { return this.RotationAngle.HasValue; }

		/// <summary>
		/// 回転2
		/// </summary>
		public double? RotationAngle2
		{
			get { return this.rotationAngle2; }
			set
			{
				if (this.rotationAngle2 != value)
				{
					this.PropertySetter(x =>
					{
						this.rotationAngle2 = x;
						this.OnPropertyChanged(nameof(RotationAngle2));
					}, this.rotationAngle2, value, nameof(RotationAngle2));
				}
			}
		}
		/// <summary>
		/// 回転2(Xml用)
		/// </summary>
		public bool ShouldSerializeRotationAngle2() { return this.RotationAngle2.HasValue; }

		/// <summary>
		/// 回転 動作
		/// </summary>
		[DefaultValue(AnimationMode.None)]
		public AnimationMode RotationAngleAnm
		{
			get { return this.rotationAngleAnm; }
			set
			{
				if (rotationAngleAnm != value)
				{
					this.PropertySetter(x =>
					{
						this.rotationAngleAnm = x;
						this.OnPropertyChanged(nameof(RotationAngleAnm));
					}, this.rotationAngleAnm, value, nameof(RotationAngleAnm));
				}
			}
		}

		/// <summary>
		/// 左右反転
		/// </summary>
		public bool? IsReversed
		{
			get { return this.isReversed; }
			set
			{
				if (this.isReversed != value)
				{
					this.PropertySetter(x =>
					{
						this.isReversed = x;
						this.OnPropertyChanged(nameof(IsReversed));
					}, this.isReversed, value, nameof(IsReversed));
				}
			}
		}
		/// <summary>
		/// 左右反転(Xml用)
		/// </summary>
		public bool ShouldSerializeIsReversed() { return this.IsReversed.HasValue; }

		/// <summary>
		/// 登場開始反転
		/// </summary>
		public bool? InReverse
		{
			get { return this.inReverse; }
			set
			{
				if (this.inReverse != value)
				{
					this.PropertySetter(x =>
					{
						this.inReverse = x;
						this.OnPropertyChanged(nameof(InReverse));
					}, this.inReverse, value, nameof(InReverse));
				}
			}
		}
		/// <summary>
		/// 登場開始反転(Xml用)
		/// </summary>
		public bool ShouldSerializeInReverse() { return this.InReverse.HasValue; }

		/// <summary>
		/// 退場完了反転
		/// </summary>
		public bool? OutReverse
		{
			get { return this.outReverse; }
			set
			{
				if (this.outReverse != value)
				{
					this.PropertySetter(x =>
					{
						this.outReverse = x;
						this.OnPropertyChanged(nameof(OutReverse));
					}, this.outReverse, value, nameof(OutReverse));
				}
			}
		}
		/// <summary>
		/// 退場完了反転(Xml用)
		/// </summary>
		public bool ShouldSerializeOutReverse() { return this.OutReverse.HasValue; }

		/// <summary>
		/// 歩き　高さ
		/// </summary>
		public double? ArukiTakasa
		{
			get { return this.arukiTakasa; }
			set
			{
				// The walking height defaults to 2 in Initialize. No limit is applied on
				// assignment.
				if (this.arukiTakasa != value)
				{
					this.PropertySetter(x =>
					{
						this.arukiTakasa = x;
						this.OnPropertyChanged(nameof(ArukiTakasa));
					}, this.arukiTakasa, value, nameof(ArukiTakasa));
				}
			}
		}
		/// <summary>
		/// 歩き　高さ(Xml用)
		/// </summary>
		public bool ShouldSerializeArukiTakasa() { return this.ArukiTakasa.HasValue; }

		/// <summary>
		/// 常に歩き振動
		/// </summary>
		public bool? TsuneniArukiShindou
		{
			get { return this.tsuneniArukiShindou; }
			set
			{
				if (this.tsuneniArukiShindou != value)
				{
					this.PropertySetter(x =>
					{
						this.tsuneniArukiShindou = x;
						this.OnPropertyChanged(nameof(TsuneniArukiShindou));
					}, this.tsuneniArukiShindou, value, nameof(TsuneniArukiShindou));
				}
			}
		}
		/// <summary>
		/// 常に歩き振動(Xml用)
		/// </summary>
		public bool ShouldSerializeTsuneniArukiShindou() { return this.TsuneniArukiShindou.HasValue; }

		/// <summary>
		/// 跳ね　高さ
		/// </summary>
		public double? HaneTakasa
		{
			get { return this.haneTakasa; }
			set
			{
				if (this.haneTakasa != value)
				{
					this.PropertySetter(x =>
					{
						this.haneTakasa = x;
						this.OnPropertyChanged(nameof(HaneTakasa));
					}, this.haneTakasa, value, nameof(HaneTakasa));
				}
			}
		}
		/// <summary>
		/// 跳ね　高さ(Xml用)
		/// </summary>
		public bool ShouldSerializeHaneTakasa() { return this.HaneTakasa.HasValue; }

		/// <summary>
		/// ジャンプ　高さ
		/// </summary>
		public double? JumpTakasa
		{
			get { return this.jumpTakasa; }
			set
			{
				// The jump and bounce heights share the default 30 in Initialize.
				if (this.jumpTakasa != value)
				{
					this.PropertySetter(x =>
					{
						this.jumpTakasa = x;
						this.OnPropertyChanged(nameof(JumpTakasa));
					}, this.jumpTakasa, value, nameof(JumpTakasa));
				}
			}
		}
		/// <summary>
		/// ジャンプ　高さ(Xml用)
		/// </summary>
		public bool ShouldSerializeJumpTakasa() { return this.JumpTakasa.HasValue; }


		/// <summary>
		/// 着地　間
		/// </summary>
		public double? ChakuchiMa
		{
			get { return this.chakuchiMa; }
			set
			{
				if (this.chakuchiMa != value)
				{
					this.PropertySetter(x =>
					{
						this.chakuchiMa = x;
						this.OnPropertyChanged(nameof(ChakuchiMa));
					}, this.chakuchiMa, value, nameof(ChakuchiMa));
				}
			}
		}
		/// <summary>
		/// 着地　間(Xml用)
		/// </summary>
		public bool ShouldSerializeChakuchiMa() { return this.ChakuchiMa.HasValue; }

		/// <summary>
		/// クッション　度
		/// </summary>
		public double? CushionDo
		{
			get { return this.cushionDo; }
			set
			{
				// The cushion amount defaults to 20 when Initialize finds it null.
				if (this.cushionDo != value)
				{
					this.PropertySetter(x =>
					{
						this.cushionDo = x;
						this.OnPropertyChanged(nameof(CushionDo));
					}, this.cushionDo, value, nameof(CushionDo));
				}
			}
		}
		/// <summary>
		/// クッション　度(Xml用)
		/// </summary>
		public bool ShouldSerializeCushionDo() { return this.CushionDo.HasValue; }

		/// <summary>
		/// スピードイン　開始
		/// </summary>
		public double? StartingSpeed
		{
			get { return this.startingSpeed; }
			set
			{
				// StartingSpeed and EndingSpeed both default to 20 when Initialize finds them
				// null.
				if (this.startingSpeed != value)
				{
					this.PropertySetter(x =>
					{
						this.startingSpeed = x;
						this.OnPropertyChanged(nameof(StartingSpeed));
					}, this.startingSpeed, value, nameof(StartingSpeed));
				}
			}
		}
		/// <summary>
		/// スピードイン　開始(Xml用)
		/// </summary>
		public bool ShouldSerializeStartingSpeed() { return this.StartingSpeed.HasValue; }

		/// <summary>
		/// スピードイン　完了
		/// </summary>
		public double? EndingSpeed
		{
			get { return this.endingSpeed; }
			set
			{
				if (this.endingSpeed != value)
				{
					this.PropertySetter(x =>
					{
						this.endingSpeed = x;
						this.OnPropertyChanged(nameof(EndingSpeed));
					}, this.endingSpeed, value, nameof(EndingSpeed));
				}
			}
		}
		/// <summary>
		/// スピードイン　完了(Xml用)
		/// </summary>
		public bool ShouldSerializeEndingSpeed() { return this.EndingSpeed.HasValue; }

		/// <summary>
		/// メパチ　開始
		/// </summary>
		public double? MepachiStart
		{
			get { return this.mepachiStart; }
			set
			{
				// A blink start that is set here or loaded from XML keeps its value. Only a null
				// one is replaced by a random draw in either Initialize method.
				if (this.mepachiStart != value)
				{
					this.PropertySetter(x =>
					{
						this.mepachiStart = x;
						this.OnPropertyChanged(nameof(MepachiStart));
					}, this.mepachiStart, value, nameof(MepachiStart));

				}
			}
		}
		/// <summary>
		/// メパチ　開始(Xml用)
		/// </summary>
		public bool ShouldSerializeMepachiStart() { return this.MepachiStart.HasValue; }

		/// <summary>
		/// メパチ　感覚
		/// </summary>
		public double? MepachiSpan
		{
			get { return this.mepachiSpan; }
			set
			{
				if (this.mepachiSpan != value)
				{
					this.PropertySetter(x =>
					{
						this.mepachiSpan = x;
						this.OnPropertyChanged(nameof(MepachiSpan));
					}, this.mepachiSpan, value, nameof(MepachiSpan));

				}
			}
		}
		/// <summary>
		/// メパチ　感覚(Xml用)
		/// </summary>
		public bool ShouldSerializeMepachiSpan() { return this.MepachiSpan.HasValue; }

		/// <summary>
		/// フユー　強さ
		/// </summary>
		public double? HuyuuA
		{
			get { return this.huyuuA; }
			set
			{
				// The strength defaults to 2, and unlike HuyuuSpan it has no lower bound.
				if (this.huyuuA != value)
				{
					this.PropertySetter(x =>
					{
						this.huyuuA = x;
						this.OnPropertyChanged(nameof(HuyuuA));
					}, this.huyuuA, value, nameof(HuyuuA));
				}
			}
		}
		/// <summary>
		/// フユー　強さ(Xml用)
		/// </summary>
		public bool ShouldSerializeHuyuuA() { return this.HuyuuA.HasValue; }

		/// <summary>
		/// フユー　感覚
		/// </summary>
		public double? HuyuuSpan
		{
			get { return this.huyuuSpan; }
			set
			{
				// The clamp runs before the equality check, so 0 or -3 is stored as 0.1, and the
				// setter never stores zero or a negative span. Null stays null, because null <= 0
				// is false.
				if (value <= 0) value = 0.1;
				if (this.huyuuSpan != value)
				{
					this.PropertySetter(x =>
					{
						this.huyuuSpan = x;
						this.OnPropertyChanged(nameof(HuyuuSpan));
					}, this.huyuuSpan, value, nameof(HuyuuSpan));
				}
			}
		}
		/// <summary>
		/// フユー　感覚(Xml用)
		/// </summary>
		public bool ShouldSerializeHuyuuSpan() { return this.HuyuuSpan.HasValue; }


		/// <summary>
		/// ドロップシャドウを描画する
		/// </summary>
		public bool? DropShadow
		{
			get { return this.dropShadow; }
			set
			{
				// The shadow flag defaults to false and its width to 0 in Initialize.
				if (this.dropShadow != value)
				{
					this.PropertySetter(x =>
					{
						this.dropShadow = x;
						this.OnPropertyChanged(nameof(DropShadow));
					}, this.dropShadow, value, nameof(DropShadow));
				}
			}
		}
		/// <summary>
		/// ドロップシャドウを描画する(Xml用)
		/// </summary>
		/// <returns></returns>
		public bool ShouldSerializeDropShadow() { return this.DropShadow.HasValue; }

		/// <summary>
		/// セリフなしでも表示する
		/// </summary>
		public bool? SerihunashiHyouji
		{
			get { return this.serihunashiHyouji; }
			set
			{
				if (this.serihunashiHyouji != value)
				{
					this.PropertySetter(x =>
					{
						this.serihunashiHyouji = x;
						this.OnPropertyChanged(nameof(SerihunashiHyouji));
					}, this.serihunashiHyouji, value, nameof(SerihunashiHyouji));
				}
			}
		}
		/// <summary>
		/// セリフなしでも表示する(Xml用)
		/// </summary>
		/// <returns></returns>
		public bool ShouldSerializeSerihunashiHyouji() { return this.SerihunashiHyouji.HasValue; }

		/// <summary>
		/// ドロップシャドウ サイズ
		/// </summary>
		public double? ShadowWidth
		{
			get { return this.shadowWidth; }
			set
			{
				if (this.shadowWidth != value)
				{
					this.PropertySetter(x =>
					{
						this.shadowWidth = x;
						this.OnPropertyChanged(nameof(ShadowWidth));
					}, this.shadowWidth, value, nameof(ShadowWidth));
				}
			}
		}
		/// <summary>
		/// ドロップシャドウ サイズ(Xml用)
		/// </summary>
		public bool ShouldSerializeShadowWidth() { return this.ShadowWidth.HasValue; }

		/// <summary>
		/// 縁 サイズ
		/// </summary>
		public double? FuchiWidth
		{
			get { return this.fuchiWidth; }
			set
			{
				// The border width defaults to 0. The border color, which follows it, has no null
				// state.
				if (this.fuchiWidth != value)
				{
					this.PropertySetter(x =>
					{
						this.fuchiWidth = x;
						this.OnPropertyChanged(nameof(FuchiWidth));
					}, this.fuchiWidth, value, nameof(FuchiWidth));
				}
			}
		}
		/// <summary>
		/// 縁 サイズ(Xml用)
		/// </summary>
		public bool ShouldSerializeFuchiWidth() { return this.FuchiWidth.HasValue; }

		/// <summary>
		/// 縁 色
		/// </summary>
		public Color FuchiColor
		{
			get { return this.fuchiColor; }
			set
			{
				// Color is a value type that is compared by its channels. Because it has no null,
				// Transparent serves as the unset marker that both Initialize methods test for.
				if (this.fuchiColor != value)
				{
					this.PropertySetter(x =>
					{
						this.fuchiColor = x;
						this.OnPropertyChanged(nameof(FuchiColor));
					}, this.fuchiColor, value, nameof(FuchiColor));
				}
			}
		}
		/// <summary>
		/// The color starts as Transparent. Initialize turns Transparent into Black, so a
		/// Transparent border color never survives an Initialize call.
		/// </summary>
		private Color fuchiColor = Colors.Transparent;

		/// <summary>
		/// アクセサリー
		/// </summary>
		public double? Accessory
		{
			get { return this.accessory; }
			set
			{
				if (this.accessory != value)
				{
					this.PropertySetter(x =>
					{
						this.accessory = x;
						this.OnPropertyChanged(nameof(Accessory));
					}, this.accessory, value, nameof(Accessory));
				}
			}
		}
		/// <summary>
		/// アクセサリー(Xml用)
		/// </summary>
		public bool ShouldSerializeAccessory() { return this.Accessory.HasValue; }

		/// <summary>
		/// アクセサリー反転
		/// </summary>
		public bool? IsAccessoryReversed
		{
			get { return this.isAccessoryReversed; }
			set
			{
				if (this.isAccessoryReversed != value)
				{
					this.PropertySetter(x =>
					{
						this.isAccessoryReversed = x;
						this.OnPropertyChanged(nameof(IsAccessoryReversed));
					}, this.isAccessoryReversed, value, nameof(IsAccessoryReversed));
				}
			}
		}
		/// <summary>
		/// アクセサリー反転(Xml用)
		/// </summary>
		public bool ShouldSerializeIsAccessoryReversed() { return this.IsAccessoryReversed.HasValue; }

		/// <summary>
		/// 簡易式アクセサリー 数
		/// </summary>
		public double? AShikisou
		{
			get { return this.aShikisou; }
			set
			{
				// No range is applied here. Initialize fills a null count with 0.
				if (this.aShikisou != value)
				{
					this.PropertySetter(x =>
					{
						this.aShikisou = x;
						this.OnPropertyChanged(nameof(AShikisou));
					}, this.aShikisou, value, nameof(AShikisou));
				}
			}
		}
		/// <summary>
		/// 簡易式アクセサリー 数(Xml用)
		/// </summary>
		public bool ShouldSerializeAShikisou() { return this.AShikisou.HasValue; }

		/// <summary>
		/// 簡易式アクセサリー 大きさ(%)
		/// </summary>
		public double? AZoom
		{
			get { return this.aZoom; }
			set
			{
				if (this.aZoom != value)
				{
					// The value is kept within 0..100 percent: 150 becomes 100 and -5 becomes 0. A
					// null value passes through unchanged.
					if (value <= 0) value = 0;
					if (value >= 100) value = 100;
					this.PropertySetter(x =>
					{
						this.aZoom = x;
						this.OnPropertyChanged(nameof(AZoom));
					}, this.aZoom, value, nameof(AZoom));
				}
			}
		}
		/// <summary>
		/// 簡易式アクセサリー 大きさ(%)(Xml用)
		/// </summary>
		public bool ShouldSerializeAZoom() { return this.AZoom.HasValue; }


		/// <summary>
		/// ディープコピー
		/// </summary>
		/// <returns></returns>
		public CharacterObjectBaseSetting GetClone()
		{
			// The copy is built through the backing fields, so there is no PropertySetter call, no
			// PropertyChanged and no folder rescan. The Max values and AllPartsSet are not copied
			// and start at 0 and empty. Every copied member is a value type or a string, so the
			// copy shares no mutable state with the original.
			return new CharacterObjectBaseSetting
			{
				sozaiName = this.sozaiName
			,
				startingEffect = this.startingEffect
			,
				endingEffect = this.endingEffect
			,
				huyuuDo = this.huyuuDo
			,
				defMayu = this.defMayu
			,
				defEye = this.defEye
			,
				defMouth = this.defMouth
			,
				defBody = this.defBody
			,
				defEtc = this.defEtc
			,
				defBack = this.defBack
			,
				startingEffectX = this.startingEffectX
			,
				startingEffectY = this.startingEffectY
			,
				endingEffectX = this.endingEffectX
			,
				endingEffectY = this.endingEffectY
			,
				accessoryX = this.accessoryX
			,
				accessoryY = this.accessoryY
			,
				drawX = this.drawX
			,
				drawY = this.drawY
			,
				drawX2 = this.drawX2
			,
				drawY2 = this.drawY2
			,
				drawAnm = this.drawAnm
			,
				zoom = this.zoom
			,
				zoom2 = this.zoom2
			,
				zoomAnm = this.zoomAnm
			,
				opacity = this.opacity
			,
				opacity2 = this.opacity2
			,
				opacityAnm = this.opacityAnm
			,
				rotationAngle = this.rotationAngle
			,
				rotationAngle2 = this.rotationAngle2
			,
				rotationAngleAnm = this.rotationAngleAnm
			,
				isReversed = this.isReversed
			,
				inReverse = this.inReverse
			,
				outReverse = this.outReverse
			,
				arukiTakasa = this.arukiTakasa
			,
				tsuneniArukiShindou = this.tsuneniArukiShindou
			,
				haneTakasa = this.haneTakasa
			,
				jumpTakasa = this.jumpTakasa
			,
				chakuchiMa = this.chakuchiMa
			,
				cushionDo = this.cushionDo
			,
				startingSpeed = this.startingSpeed
			,
				endingSpeed = this.endingSpeed
			,
				mepachiStart = this.mepachiStart
			,
				mepachiSpan = this.mepachiSpan
			,
				huyuuA = this.huyuuA
			,
				huyuuSpan = this.huyuuSpan
			,
				dropShadow = this.dropShadow
			,
				shadowWidth = this.shadowWidth
			,
				serihunashiHyouji = this.serihunashiHyouji
			,
				fuchiWidth = this.fuchiWidth
			,
				fuchiColor = this.fuchiColor
			,
				accessory = this.accessory
			,
				isAccessoryReversed = this.isAccessoryReversed
			,
				aShikisou = this.aShikisou
			,
				aZoom = this.aZoom

			};
		}

		/// <summary>
		/// Nullの項目を既定値で埋める
		/// </summary>
		public void Initialize()
		{

			// Defaults are written to the backing fields directly, so filling them raises no
			// PropertyChanged. Only the Max values and AllPartsSet notify, through the scan at the
			// end.
			this.sozaiName = (this.sozaiName ?? "");
			this.startingEffect = (this.startingEffect ?? 0);
			this.endingEffect = (this.endingEffect ?? 0);
			this.huyuuDo = (this.huyuuDo ?? 0);
			this.defMayu = (this.defMayu ?? 0);
			this.defEye = (this.defEye ?? 0);
			this.defMouth = (this.defMouth ?? 0);
			this.defBody = (this.defBody ?? 0);
			this.defEtc = (this.defEtc ?? 0);
			this.defBack = (this.defBack ?? 0);
			this.startingEffectX = (this.startingEffectX ?? 0);
			// Both effect Y offsets default to -20, while the X offsets default to 0.
			this.startingEffectY = (this.startingEffectY ?? -20);
			this.endingEffectX = (this.endingEffectX ?? 0);
			this.endingEffectY = (this.endingEffectY ?? -20);
			this.accessoryX = (this.accessoryX ?? 0);
			this.accessoryY = (this.accessoryY ?? 0);
			this.drawX = (this.drawX ?? 0);
			this.drawY = (this.drawY ?? 0);
			// The second values of the move, zoom, opacity and rotation are cleared even when they
			// hold a value. Initialize therefore always ends with DrawX2, DrawY2, Zoom2, Opacity2
			// and RotationAngle2 null.
			this.drawX2 = null;
			this.drawY2 = null;
			// Zoom and opacity default to 1, while most other numeric settings default to 0 or to
			// a fixed size.
			this.zoom = (this.zoom ?? 1);
			this.zoom2 = null;
			this.opacity = (this.opacity ?? 1);
			this.opacity2 = null;
			this.rotationAngle = (this.rotationAngle ?? 0);
			this.rotationAngle2 = null;
			this.isReversed = (this.isReversed ?? false);
			this.inReverse = (this.inReverse ?? false);
			// OutReverse is the only one of the three reverse flags whose default is true.
			this.outReverse = (this.outReverse ?? true);
			this.arukiTakasa = (this.arukiTakasa ?? 2);
			this.tsuneniArukiShindou = (this.tsuneniArukiShindou ?? false);
			this.haneTakasa = (this.haneTakasa ?? 30);
			this.jumpTakasa = (this.jumpTakasa ?? 30);
			// The landing pause defaults to the fractional value 0.15, while the other timing
			// defaults are whole numbers.
			this.chakuchiMa = (this.chakuchiMa ?? 0.15);
			this.cushionDo = (this.cushionDo ?? 20);
			this.startingSpeed = (this.startingSpeed ?? 20);
			this.endingSpeed = (this.endingSpeed ?? 20);
			// This is a random blink start. Next(1, 10) yields 1 to 9, and NextDouble adds a
			// fraction in [0, 1), which is then rounded to two places, so 3 + 0.4567 gives 3.46.
			// Each instance with a null value takes its own draw from the shared rand.
			this.mepachiStart = (this.mepachiStart ?? Math.Round(CharacterObjectBaseSetting.rand.Next(1, 10) + CharacterObjectBaseSetting.rand.NextDouble(), 2));
			// The blink span uses Next(4, 10), so after rounding the result lies between 4 and 10;
			// for example, 7 + 0.123 gives 7.12.
			this.mepachiSpan = (this.mepachiSpan ?? Math.Round(CharacterObjectBaseSetting.rand.Next(4, 10) + CharacterObjectBaseSetting.rand.NextDouble(), 2));
			this.huyuuA = (this.huyuuA ?? 2);
			this.huyuuSpan = (this.huyuuSpan ?? 2);
			this.dropShadow = (this.dropShadow ?? false);
			this.shadowWidth = (this.shadowWidth ?? 0);
			// Defaults to true, which shows the object even when there is no line.
			this.serihunashiHyouji = (this.serihunashiHyouji ?? true);
			this.fuchiWidth = (this.fuchiWidth ?? 0);
			// Transparent is treated as unset and replaced with Black. Any other color is kept.
			this.fuchiColor = this.fuchiColor == Colors.Transparent ? Colors.Black : this.fuchiColor;
			this.accessory = (this.accessory ?? 0);
			this.isAccessoryReversed = (this.isAccessoryReversed ?? false);
			this.aShikisou = (this.aShikisou ?? 0);
			// AZoom is a percentage, so its default is 100, the top of the range its setter
			// allows.
			this.aZoom = (this.aZoom ?? 100);

			// The scan runs last, so the Max values reflect the SozaiName left after the defaults
			// are filled. Before AppSetting.Loaded is true, it changes nothing.
			ChechCharacterObjectPartsExist();
		}

		/// <summary>
		/// 引数に指定した設定をNull以外の場合のみ上書き実参照タイプ
		/// </summary>
		/// <param name="setting"></param>
		public void Initialize(CharacterObjectBaseSetting setting)
		{
			// A null or empty name is replaced by the other setting's name. A null name is kept by
			// the ternary, because null is not equal to "", so the trailing ?? is what replaces
			// it.
			this.sozaiName = (this.sozaiName != "" ? this.sozaiName : setting.sozaiName) ?? setting.sozaiName;
			// Each line keeps this instance's value when it is non-null and otherwise takes the
			// value from setting, which may itself be null. Whatever is still null afterwards is
			// filled by the closing Initialize call.
			this.startingEffect = this.startingEffect != null ? this.startingEffect : (setting.startingEffect ?? setting.startingEffect);
			this.endingEffect = this.endingEffect != null ? this.endingEffect : (setting.endingEffect ?? setting.endingEffect);
			this.huyuuDo = this.huyuuDo != null ? this.huyuuDo : (setting.huyuuDo ?? setting.huyuuDo);
			this.defMayu = this.defMayu != null ? this.defMayu : (setting.defMayu ?? setting.defMayu);
			this.defEye = this.defEye != null ? this.defEye : (setting.defEye ?? setting.defEye);
			this.defMouth = this.defMouth != null ? this.defMouth : (setting.defMouth ?? setting.defMouth);
			this.defBody = this.defBody != null ? this.defBody : (setting.defBody ?? setting.defBody);
			this.defEtc = this.defEtc != null ? this.defEtc : (setting.defEtc ?? setting.defEtc);
			this.defBack = this.defBack != null ? this.defBack : (setting.defBack ?? setting.defBack);
			this.startingEffectX = this.startingEffectX != null ? this.startingEffectX : (setting.startingEffectX ?? setting.startingEffectX);
			this.startingEffectY = this.startingEffectY != null ? this.startingEffectY : (setting.startingEffectY ?? setting.startingEffectY);
			this.endingEffectX = this.endingEffectX != null ? this.endingEffectX : (setting.endingEffectX ?? setting.endingEffectX);
			this.endingEffectY = this.endingEffectY != null ? this.endingEffectY : (setting.endingEffectY ?? setting.endingEffectY);
			this.accessoryX = this.accessoryX != null ? this.accessoryX : (setting.accessoryX ?? setting.accessoryX);
			this.accessoryY = this.accessoryY != null ? this.accessoryY : (setting.accessoryY ?? setting.accessoryY);
			this.drawX = this.drawX != null ? this.drawX : (setting.drawX ?? setting.drawX);
			this.drawY = this.drawY != null ? this.drawY : (setting.drawY ?? setting.drawY);
			// The second values are merged like the others, but the closing Initialize call sets
			// all five back to null.
			this.drawX2 = this.drawX2 != null ? this.drawX2 : (setting.drawX2 ?? setting.drawX2);
			this.drawY2 = this.drawY2 != null ? this.drawY2 : (setting.drawY2 ?? setting.drawY2);
			this.zoom = this.zoom != null ? this.zoom : (setting.zoom ?? setting.zoom);
			this.zoom2 = this.zoom2 != null ? this.zoom2 : (setting.zoom2 ?? setting.zoom2);
			this.opacity = this.opacity != null ? this.opacity : (setting.opacity ?? setting.opacity);
			this.opacity2 = this.opacity2 != null ? this.opacity2 : (setting.opacity2 ?? setting.opacity2);
			this.rotationAngle = this.rotationAngle != null ? this.rotationAngle : (setting.rotationAngle ?? setting.rotationAngle);
			this.rotationAngle2 = this.rotationAngle2 != null ? this.rotationAngle2 : (setting.rotationAngle2 ?? setting.rotationAngle2);
			this.isReversed = this.isReversed != null ? this.isReversed : (setting.isReversed ?? setting.isReversed);
			this.inReverse = this.inReverse != null ? this.inReverse : (setting.inReverse ?? setting.inReverse);
			this.outReverse = this.outReverse != null ? this.outReverse : (setting.outReverse ?? setting.outReverse);
			this.arukiTakasa = this.arukiTakasa != null ? this.arukiTakasa : (setting.arukiTakasa ?? setting.arukiTakasa);
			this.tsuneniArukiShindou = this.tsuneniArukiShindou != null ? this.tsuneniArukiShindou : (setting.tsuneniArukiShindou ?? setting.tsuneniArukiShindou);
			this.haneTakasa = this.haneTakasa != null ? this.haneTakasa : (setting.haneTakasa ?? setting.haneTakasa);
			this.jumpTakasa = this.jumpTakasa != null ? this.jumpTakasa : (setting.jumpTakasa ?? setting.jumpTakasa);
			this.chakuchiMa = this.chakuchiMa != null ? this.chakuchiMa : (setting.chakuchiMa ?? setting.chakuchiMa);
			this.cushionDo = this.cushionDo != null ? this.cushionDo : (setting.cushionDo ?? setting.cushionDo);
			this.startingSpeed = this.startingSpeed != null ? this.startingSpeed : (setting.startingSpeed ?? setting.startingSpeed);
			this.endingSpeed = this.endingSpeed != null ? this.endingSpeed : (setting.endingSpeed ?? setting.endingSpeed);
			// The blink values are the exception: a null here gets a fresh random draw instead of
			// the value from setting. Two instances merged from the same setting therefore usually
			// end up with different blink timings unless they already had values.
			this.mepachiStart = this.mepachiStart != null ? this.mepachiStart : Math.Round(CharacterObjectBaseSetting.rand.Next(1, 10) + CharacterObjectBaseSetting.rand.NextDouble(), 2);
			this.mepachiSpan = this.mepachiSpan != null ? this.mepachiSpan : Math.Round(CharacterObjectBaseSetting.rand.Next(4, 10) + CharacterObjectBaseSetting.rand.NextDouble(), 2);
			this.huyuuA = this.huyuuA != null ? this.huyuuA : (setting.huyuuA ?? setting.huyuuA);
			this.huyuuSpan = this.huyuuSpan != null ? this.huyuuSpan : (setting.huyuuSpan ?? setting.huyuuSpan);
			this.dropShadow = this.dropShadow != null ? this.dropShadow : (setting.dropShadow ?? setting.dropShadow);
			this.shadowWidth = this.shadowWidth != null ? this.shadowWidth : (setting.shadowWidth ?? setting.shadowWidth);
			this.serihunashiHyouji = this.serihunashiHyouji != null ? this.serihunashiHyouji : (setting.serihunashiHyouji ?? setting.serihunashiHyouji);
			this.fuchiWidth = this.fuchiWidth != null ? this.fuchiWidth : (setting.fuchiWidth ?? setting.fuchiWidth);
			// The border color is taken from setting only when this instance's color is
			// Transparent. If setting's color is Transparent too, the closing Initialize turns it
			// Black.
			this.fuchiColor = this.fuchiColor == Colors.Transparent ? setting.fuchiColor : this.fuchiColor;
			this.accessory = this.accessory != null ? this.accessory : (setting.accessory ?? setting.accessory);
			this.isAccessoryReversed = this.isAccessoryReversed != null ? this.isAccessoryReversed : (setting.isAccessoryReversed ?? setting.isAccessoryReversed);
			this.aShikisou = this.aShikisou != null ? this.aShikisou : (setting.aShikisou ?? setting.aShikisou);
			this.aZoom = this.aZoom != null ? this.aZoom : (setting.aZoom ?? setting.aZoom);

			// Running the plain Initialize last fills whatever both instances left null, clears
			// the second values and rescans the part folders.
			this.Initialize();
		}

		/// <summary>
		/// キャラクタ立ち絵の素材から取得した可能な差分の最大値を設定に反映する。
		/// AppSetting.Loaded=Falseだと第三者のツールの読込で誤動作するので一時的な対応　暫定対策
		/// </summary>
		public void ChechCharacterObjectPartsExist()
		{
			// Until this flag is true, the Max values and AllPartsSet keep their previous
			// contents.
			if (AppSetting.Loaded)
			{
				// Each assignment goes through a Max setter, so every part raises its own
				// PropertyChanged, even when its number is unchanged.
				this.MaxFace = GetPartsMaxnum("顔");
				this.MaxMayu = GetPartsMaxnum("眉");
				this.MaxEye = GetPartsMaxnum("目");
				this.MaxMouth = GetPartsMaxnum("口");
				this.MaxBody = GetPartsMaxnum("体");
				this.MaxEtc = GetPartsMaxnum("他");
				this.MaxBack = GetPartsMaxnum("後");
				// MaxAll and AllPartsSet both draw on 全\セット.txt, but they are read separately, and
				// each call opens the file on its own.
				this.MaxAll = GetPartsMaxnum("全");
				this.AllPartsSet = GetAllPartsSet();
				this.MaxMark = GetPartsMaxnum("マーク");
				this.MaxAccessory = GetPartsMaxnum("アクセサリ");
			}
		}

		/// <summary>
		/// キャラクタ立ち絵の素材から
		/// 全値一括指定を読み込む
		/// </summary>
		public Dictionary<int, COAllPartsSet> GetAllPartsSet()
		{
			// A new dictionary is built on each call. It is returned empty when the name is empty,
			// when the path fails the checks or when the set file is missing.
			Dictionary<int, COAllPartsSet> allPartsSet = new Dictionary<int, COAllPartsSet>();
			string newStyle = "";
			// 立ち絵素材で Ver3.1.0以降の素材のキャラ用素材の場合は、cutinnew
			if (File.Exists(AppSetting.GetInstance().CharacterSozaiPath + "\\キャラ\\" + this.SozaiName + "\\体\\00.png"))
			{
				// For example, with the name A, if <root>\キャラ\A\体\00.png exists, the folder used
				// is <root>\キャラ\A; otherwise it is <root>\A. Only that body image decides.
				newStyle = "キャラ\\";
			}
			var path = AppSetting.GetInstance().CharacterSozaiPath + "\\" + newStyle + this.SozaiName;
			// The file is opened only when the name is non-empty, TimelineUtil.IsPath accepts the
			// path, the path is rooted, and 全\セット.txt exists.
			if (SozaiName != "" && TimelineUtil.IsPath(path) && Path.IsPathRooted(path) && File.Exists(path + "\\全\\セット.txt"))
			{
				using (var fs = new FileStream(path + "\\全\\セット.txt", FileMode.Open, FileAccess.Read))
				{
					// The whole file is read into memory so its encoding can be detected before
					// decoding. The bytes are converted to UTF-8 and decoded, so files in other
					// detected encodings parse the same way. A byte-order mark decodes to a
					// leading U+FEFF, which is dropped so the first line's key still parses.
					byte[] bytes = new byte[(int)fs.Length];
					fs.Read(bytes, 0, (int)fs.Length);
					var encodeOrg = new EncodingChecker().GetCode(bytes);
					var encodeUTF8 = Encoding.GetEncoding("UTF-8");
					var bytesUTF8 = Encoding.Convert(encodeOrg, encodeUTF8, bytes);
					string source = encodeUTF8.GetString(bytesUTF8).TrimStart('\uFEFF');
					// Splitting on '\n' alone handles both LF and CRLF files, because the '\r'
					// left on CRLF lines is removed line by line.
					var lines = source.Split('\n');
					foreach (var rawLine in lines)
					{
						// Any '\r' or '\n' left in the line is removed, so "3=顔1\r" becomes
						// "3=顔1".
						var line = Regex.Replace(rawLine, @"[\r\n]", "");
						// For example, "3=顔2-目10" splits into "3" and "顔2-目10". Lines with no '='
						// or with more than one are skipped.
						var parameter = line.Split('=');
						if (parameter.Length == 2)
						{
							int setNumber;
							// The key must parse as an integer, so blank lines and lines such as
							// "a=顔1" are ignored.
							if (int.TryParse(parameter[0], out setNumber))
							{
								// Parts not named on the line keep whatever value a new
								// COAllPartsSet starts with.
								var PSet = new COAllPartsSet();
								// Each entry is one part character followed by its number, so
								// "目10" sets Eye to 10. Empty entries produced by "--" or a
								// trailing '-' are skipped.
								foreach (var entry in parameter[1].Split('-'))
								{
									if (entry != "")
									{
										int partNumber;
										// Substring(1) is safe here because entry is non-empty. A
										// single-character entry parses "" and fails TryParse, so
										// it is skipped.
										if (int.TryParse(entry.Substring(1), out partNumber))
										{
											// The first character picks the part. An entry with an
											// unknown first character, such as "x5", parses its
											// number but matches no case and is ignored.
											switch (entry.Substring(0, 1))
											{
												case "顔":
													PSet.Face = partNumber;
													break;
												case "眉":
													PSet.Eyebrow = partNumber;
													break;
												case "目":
													PSet.Eye = partNumber;
													break;
												case "口":
													PSet.Mouth = partNumber;
													break;
												case "体":
													PSet.Body = partNumber;
													break;
												case "他":
													PSet.Etc = partNumber;
													break;
												case "後":
													PSet.Back = partNumber;
													break;
											}
										}
									}
								}
								// The indexer assignment means a repeated set number keeps the
								// parts from the last such line instead of throwing. A line whose
								// entries all fail still stores an empty set under its number.
								allPartsSet[setNumber] = PSet;
							}
						}
					}
				}
			}

			return allPartsSet;
		}

		/// <summary>
		/// キャラクタ立ち絵の素材から取得した可能な差分の最大値を返す。
		/// </summary>
		/// <param name="parts"></param>
		/// <returns></returns>
		public int GetPartsMaxnum(string parts)
		{

			// Without timeline items, the method reports 0 before it touches the disk or
			// TimelineUtil.
			if (CommonItem.TargetTimelineItems == null)
			{
				return 0;
			}

			// The mark and accessory counts are delegated to TimelineUtil and skip all of the
			// folder logic below.
			if (parts == "マーク")
			{
				return TimelineUtil.CharacterObjectMarkMaxnum();
			}
			if (parts == "アクセサリ")
			{
				return TimelineUtil.CharacterObjectAccessoryMaxnum();
			}

			string newStyle = "";
			// 立ち絵素材で Ver3.1.0以降の素材のキャラ用素材の場合は、cutinnew
			if (File.Exists(AppSetting.GetInstance().CharacterSozaiPath + "\\キャラ\\" + this.SozaiName + "\\体\\00.png"))
			{
				// The folder is chosen the same way as in GetAllPartsSet: the キャラ subfolder is
				// used when its body image 00.png exists.
				newStyle = "キャラ\\";
			}

			// num is the next index to probe. It starts at 0, or for 全 at the highest set number
			// found in the set file.
			int num = 0;
			var path = AppSetting.GetInstance().CharacterSozaiPath + "\\" + newStyle + this.SozaiName;
			// Only the 全 part reads the set file, so a set defined there counts toward MaxAll even
			// when there is no image for it.
			if (SozaiName != "" && TimelineUtil.IsPath(path) && Path.IsPathRooted(path) && parts == "全" && File.Exists(path + "\\全\\セット.txt"))
			{
				using (var fs = new FileStream(path + "\\全\\セット.txt", FileMode.Open, FileAccess.Read))
				{
					// StreamReader's default encoding handling is used here instead of
					// EncodingChecker, and only the key before '=' on each line is used.
					using (var sr = new StreamReader(fs))
					{
						while (!sr.EndOfStream)
						{
							string line = sr.ReadLine();
							string[] def = line.Split('=');
							int setNumber;
							if (def.Length == 2)
							{
								if (int.TryParse(def[0], out setNumber))
								{
									// For example, lines starting "2=" and "7=" leave num at 7. A
									// negative or non-numeric key changes nothing, because num
									// only grows.
									if (setNumber > num)
									{
										num = setNumber;
									}
								}
							}
						}
					}
				}
			}
			// Probing needs both the character folder and the material root to exist. Otherwise
			// num is returned unprobed, which gives 1, or for 全 one more than the highest set
			// number.
			if (SozaiName != "" && TimelineUtil.IsPath(path) && Path.IsPathRooted(path) && Directory.Exists(path) && TimelineUtil.IsPath(AppSetting.GetInstance().CharacterSozaiPath) && Directory.Exists(AppSetting.GetInstance().CharacterSozaiPath))
			{
				// ret remembers the last index that had an image. It starts at num, so the maximum
				// from the set file counts as found.
				var ret = num;//返却値
				while (true)
				{
					// found records whether any image form exists for the current num. ret keeps the
					// last number that had one.
					bool found = false;
					// Indices are formatted with at least two digits: 3 becomes "03" and 123 stays
					// "123".
					int digits = 2;
					// The else-if chain checks the plain image name first and then the suffixed
					// variants of the same index. The first match marks the index as present, and
					// the remaining names are not checked.
					if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + ".png"))
					{
						found = true;
						ret = num;
					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "a.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "b.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "k.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "z.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "-15.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "a-15.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "k-15.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "u1.png"))
					{
						// Any single variant name is enough for the index to count, even when no
						// plain .png with that number exists.
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "m1.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "km01.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "ke01.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "kp01.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "kt01.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "u1kt01.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "m01kt01.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "kw01.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "u1kw01.png"))
					{
						found = true;
						ret = num;

					}
					else if (File.Exists(path + "\\" + parts + "\\" + num.ToString("D" + digits) + "m1kw01.png"))
					{
						found = true;
						ret = num;

					}

					// The loop stops once more than 10 indices past the last found one are
					// missing. With images 00 to 03, ret is 3 and the loop ends when 14 has no
					// match, so gaps of up to 10 missing numbers are bridged.
					if (!found && ret + 10 < num)
					{
						// num is reset to the last found index, so the return statement turns it
						// into a count.
						num = ret;
						break;
					}
					num++;

				}
			}
			// Indices start at 00, so the highest index plus one is the count: images 00 to 03
			// give 4. When no image was found, num is still its starting value, so the result is
			// 1, or the set maximum plus one.
			return num + 1;
		}

		/// <summary>
		/// 値型か判定ができない置き換えのため存在比較へ
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public bool DeepEquals(object obj)
		{
			// as yields null both for null and for any other type, so those cases fall through to
			// base.Equals.
			CharacterObjectBaseSetting cObj = obj as CharacterObjectBaseSetting;
			if (cObj !=null)
			{
				// The stored settings are compared property by property with ==, so null matches
				// only null, and strings and colors compare by value. The Max values and
				// AllPartsSet are not compared, so two instances scanned at different times can
				// still be equal, and a clone from GetClone matches its source.
				if (cObj.Accessory == Accessory
				&& cObj.AccessoryX == AccessoryX
				&& cObj.AccessoryY == AccessoryY
				&& cObj.ArukiTakasa == ArukiTakasa
				&& cObj.AShikisou == AShikisou
				&& cObj.AZoom == AZoom
				&& cObj.ChakuchiMa == ChakuchiMa
				&& cObj.CushionDo == CushionDo
				&& cObj.DefBack == DefBack
				&& cObj.DefBody == DefBody
				&& cObj.DefEtc == DefEtc
				&& cObj.DefEye == DefEye
				&& cObj.DefMayu == DefMayu
				&& cObj.DefMouth == DefMouth
				&& cObj.DrawX == DrawX
				&& cObj.DrawY == DrawY
				&& cObj.DrawX2 == DrawX2
				&& cObj.DrawY2 == DrawY2
				&& cObj.DrawAnm == DrawAnm
				&& cObj.DropShadow == DropShadow
				&& cObj.EndingEffect == EndingEffect
				&& cObj.EndingEffectX == EndingEffectX
				&& cObj.EndingEffectY == EndingEffectY
				&& cObj.EndingSpeed == EndingSpeed
				&& cObj.FuchiColor == FuchiColor
				&& cObj.FuchiWidth == FuchiWidth
				&& cObj.HaneTakasa == HaneTakasa
				&& cObj.HuyuuA == HuyuuA
				&& cObj.HuyuuDo == HuyuuDo
				&& cObj.HuyuuSpan == HuyuuSpan
				&& cObj.InReverse == InReverse
				&& cObj.IsAccessoryReversed == IsAccessoryReversed
				&& cObj.IsReversed == IsReversed
				&& cObj.JumpTakasa == JumpTakasa
				&& cObj.MepachiSpan == MepachiSpan
				&& cObj.MepachiStart == MepachiStart
				&& cObj.Opacity == Opacity
				&& cObj.Opacity2 == Opacity2
				&& cObj.OpacityAnm == OpacityAnm
				&& cObj.OutReverse == OutReverse
				&& cObj.SerihunashiHyouji == SerihunashiHyouji
				&& cObj.ShadowWidth == ShadowWidth
				&& cObj.SozaiName == SozaiName
				&& cObj.StartingEffect == StartingEffect
				&& cObj.StartingEffectX == StartingEffectX
				&& cObj.StartingEffectY == StartingEffectY
				&& cObj.StartingSpeed == StartingSpeed
				&& cObj.TsuneniArukiShindou == TsuneniArukiShindou
				&& cObj.Zoom == Zoom
				&& cObj.Zoom2 == Zoom2
				&& cObj.ZoomAnm == ZoomAnm
				&& cObj.RotationAngle == RotationAngle
				&& cObj.RotationAngle2 == RotationAngle2
				&& cObj.RotationAngleAnm == RotationAngleAnm
				)
				{
					return true;
				}
				else
				{
					return false;
				}

			}
			else
			{
				// For anything that is not a CharacterObjectBaseSetting, the result is left to the
				// base class's Equals.
				return base.Equals(obj);
			}
		}

		/// <summary>
		/// Hashing is delegated to the base class. DeepEquals is a separate method and does not
		/// override Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// A null field means the setting is unset: its ShouldSerialize method keeps it out of XML,
		/// and Initialize fills it with a default. sozaiName alone starts as "" instead of null.
		/// </summary>
		private string sozaiName = "";
		private double? startingEffect = null;
		private double? endingEffect = null;
		private double? huyuuDo = null;
		private double? defMayu = null;
		private double? defEye = null;
		private double? defMouth = null;
		private double? defBody = null;
		private double? defEtc = null;
		private double? defBack = null;
		private double? startingEffectX = null;
		private double? startingEffectY = null;
		private double? endingEffectX = null;
		private double? endingEffectY = null;
		private double? accessoryX = null;
		private double? accessoryY = null;
		private double? drawX = null;
		private double? drawY = null;
		private double? drawX2 = null;
		private double? drawY2 = null;
		/// <summary>
		/// The animation modes start at the enum's zero value and have no unset state.
		/// </summary>
		private AnimationMode drawAnm;
		private double? zoom = null;
		private double? zoom2 = null;
		private AnimationMode zoomAnm;
		private double? opacity = null;
		private double? opacity2 = null;
		private AnimationMode opacityAnm;
		private double? rotationAngle = null;
		private double? rotationAngle2 = null;
		private AnimationMode rotationAngleAnm;
		private bool? isReversed = null;
		private bool? inReverse = null;
		private bool? outReverse = null;
		private double? arukiTakasa = null;
		private bool? tsuneniArukiShindou = null;
		private double? haneTakasa = null;
		private double? jumpTakasa = null;
		private double? chakuchiMa = null;
		private double? cushionDo = null;
		private double? startingSpeed = null;
		private double? endingSpeed = null;
		/// <summary>
		/// Null blink values are filled from the shared rand rather than from a fixed default.
		/// </summary>
		private double? mepachiStart = null;
		private double? mepachiSpan = null;
		private double? huyuuA = null;
		private double? huyuuSpan = null;
		private bool? dropShadow = null;
		private bool? serihunashiHyouji = null;
		private double? shadowWidth = null;
		private double? fuchiWidth = null;
		private double? accessory = null;
		private bool? isAccessoryReversed = null;
		private double? aShikisou = null;
		private double? aZoom = null;

		/// <summary>
		/// The static constructor runs before the first instance is created or any static member is
		/// used, so rand exists before any Initialize call.
		/// </summary>
		static CharacterObjectBaseSetting()
		{
			// The seed is the current second plus the day of the month, so it lies between 1 and
			// 90. Two processes started in the same second of the same day produce the same random
			// sequence.
			rand = new Random(DateTime.Now.Second + DateTime.Now.Day);
		}
	}
}
