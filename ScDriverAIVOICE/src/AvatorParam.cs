using RM.Friendly.WPFStandardControls;
using System.Collections.Generic;

namespace ScDriver.AIVOICE
{
    /// <summary>
    /// Adds the UI handles and a lock to the base per-voice parameters, so each voice carries its
    /// own slider handles and tab position for driving the editor.
    /// </summary>
    class AvatorParam : ScDriver.AvatorParam
    {
        /// <summary>
        /// Holds the remote handles to this voice's preset tab position and sliders.
        /// </summary>
        public AvatorUIParam AvatorUI;
        /// <summary>
        /// One lock per voice instance, so callers can serialize reads and writes of this voice's
        /// sliders; it is never replaced, so every user locks on the same object.
        /// </summary>
        public object LockObject = new object();
    }

    /// <summary>
    /// AIVOICE編集のAvatorのクラス
    /// </summary>
    class AvatorUIParam
    {
        /// <summary>
        /// プリセットタブインデックス
        /// 1:賢い(Smart)
        /// 2:かわいい(Kawaii)
        /// 3:おとな(Youth)
        /// 4:迫真(Serious)
        /// 5:高齢(Old)
        /// 6:感情(Emotion)
        /// </summary>
        public int PresetTabIndex;

        /// <summary>
        /// プリセットタブインデックス内の声色インデックス
        /// </summary>
        public int IndexOnPresetTab;

        /// <summary>
        /// 音量スライダー
        /// </summary>
        public WPFSlider VolumeSlider;

        /// <summary>
        /// 話速スライダー
        /// </summary>
        public WPFSlider SpeedSlider;

        /// <summary>
        /// 高さスライダー
        /// </summary>
        public WPFSlider PitchSlider;

        /// <summary>
        /// 抑揚スライダー
        /// </summary>
        public WPFSlider IntonationSlider;

        /// <summary>
        /// 長ポーズスライダー
        /// </summary>
        public WPFSlider LongPauseSlider;

        /// <summary>
        /// 短ポーズスライダー
        /// </summary>
        public WPFSlider ShortPauseSlider;

        /// <summary>
        /// 感情スライダーのディクショナリー
        /// Key:インデックス(0～7)、Value:スライダー
        /// </summary>
        public Dictionary<int, WPFSlider> EmotionSliders;

        /// <summary>
        /// 感情スライダー名をインデックスに変換するディクショナリー
        /// </summary>
        public Dictionary<string, int> EmotionSliderIndexs;

        /// <summary>
        /// パラメータセット内に感情パラメータを含むか？
        /// </summary>
        public bool WithEmotionParams;
    }
}
