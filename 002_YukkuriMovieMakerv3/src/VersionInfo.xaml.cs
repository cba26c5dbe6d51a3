/*
 * Fills the about panel after it loads. The version label gets the product name plus
 * AppSetting.Version, and the text block gets a fixed block of distributor, credit and license
 * notices for the bundled components.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// VersionInfo.xaml の相互作用ロジック
    /// </summary>
    public partial class VersionInfo : UserControl
    {
        public VersionInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This runs on every Loaded event, so the label shows AppSetting.Version as it is when the
        /// control is displayed, and both elements are reassigned each time the control loads
        /// again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.version.Content = "ゆっくりMovieMaker " + YukkuriMovieMaker_v3.AppSetting.Version;
            // A verbatim string keeps the line breaks and tab characters exactly as typed, so the
            // notice layout comes straight from this literal.
            this.info.Text = 
@"配布元：サンプル工房
http://tools.example/
http://twitter.com/#!/sample_author
-------------
AviUtl
本ソフトで出力されるexoファイルおよびキャラ素材スクリプトは、AviUtlの機能を前提に作成されています。
http://video-editor.example/aviutl/
	
キャラ素材スクリプト
本ソフトで使用しているキャラ素材スクリプトはサンプル氏によって作成されており、その著作権は同氏に帰属します。
http://character-scripts.example/

AquesTalk
本ソフトは、(株)アクエストの音声合成ライブラリAquesTalkを使用しており、その著作権は同社に帰属します。
http://www.a-quest.com/products/aquestalk.html

AquesTalk2
同梱のAquesTalk2ライブラリは非営利の個人利用に限り無償で使用できます。
それ以外のご利用の場合はライセンスの購入が必要です。
また、AquesTalk2ライブラリ単体での再配布はできません。
http://www.a-quest.com/products/aquestalk2.html

NMeCab	0.06.1 - Copyright(C) 2001-2006 Sample Author <author@mail.example> 
                 Copyright(C) 2004-2006 Nippon Telegraph and Telephone Corporation
GPL・LGPLのデュアルライセンスの内、LGPLを採用しています。
http://sourceforge.jp/projects/nmecab/

IPA辞書 - Copyright(C) 2000, 2001, 2002, 2003 Nara Institute of Science and Technology.  All Rights Reserved.
http://mecab.sourceforge.net/

UniDic - unidic-mecab is copyrighted free software by the UniDic Consortium,and is released under any of the GPL (see the file GPL), the LGPL (see the file LGPL), or the BSD License (see the file BSD).
GPL・LGPL・BSDのトリプルライセンスの内、BSDライセンスを採用しています。
http://sourceforge.jp/projects/unidic/

WPFMediakit - Copyright (c) 2008, Sample Developer  All rights reserved.
http://wpfmediakit.codeplex.com/

DotNetZip
http://dotnetzip.codeplex.com/
";
        }
    }
}
