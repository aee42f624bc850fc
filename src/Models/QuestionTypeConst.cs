/*
 * String names of question types, each value being the constant's name written in PascalCase.
 * Scroll, PlusMinus and ConstantSum have the same text as the matching QuestionModeConst values.
 * AudioRecording and VideoRecording are separate values from Audio and Video.
 */
namespace Aldabex.PollStudio.Models
{
    public static class QuestionTypeConst
    {
        public const string INSTRUCTION = "Instruction";
        public const string OPENEND = "OpenEnd";
        public const string OPENENDLOOP = "OpenEndLoop";
        public const string SINGLESELECT = "SingleSelect";
        public const string SCROLL = "Scroll";
        public const string MULTISELECT = "MultiSelect";
        public const string PLUSMINUS = "PlusMinus";
        public const string CONSTANTSUM = "ConstantSum";
        public const string GRID = "Grid";
        public const string IMAGE = "Image";
        public const string SIGNATURE = "Signature";
        public const string AUDIO = "Audio";
        public const string VIDEO = "Video";
        public const string HOTSPOT = "HotSpot";
        public const string RANKING = "Ranking";
        public const string DARTBOARD = "DartBoard";
        public const string AUDIORECORDING = "AudioRecording";
        public const string VIDEORECORDING = "VideoRecording";
    }

}
