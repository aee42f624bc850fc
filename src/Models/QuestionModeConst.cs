/*
 * String names of question display modes. Scroll, PlusMinus and ConstantSum have the same text as
 * values in QuestionTypeConst. Look-alike pairs are distinct strings, among them MultiLine and
 * MultipleLine, DragDrop and DragDropOld, Slider and Slider2, ImageGallery and ImageGalleryTab,
 * and ConstantSum and ConstantSumKnob.
 */
namespace Aldabex.PollStudio.Models
{
    public static class QuestionModeConst
    {
        public const string SINGLELINE = "SingleLine";
        public const string MULTILINE = "MultiLine";
        public const string MULTIPLELINE = "MultipleLine";
        public const string NPS = "NPS";
        public const string NUMERIC = "Numeric";
        public const string EMAIL = "Email";
        public const string DATE = "Date";
        public const string DATETIME = "DateTime";
        public const string DROPDOWN = "DropDown";
        public const string SWIPE = "Swipe";
        public const string IMAGEGALLERY = "ImageGallery";
        public const string IMAGEGALLERYTAB = "ImageGalleryTab";
        public const string DRAGDROP = "DragDrop";
        public const string DRAGDROPOLD = "DragDropOld";
        public const string SLIDER = "Slider";
        public const string SLIDER2 = "Slider2";
        public const string RATING = "Rating";
        public const string RADIORATING = "RadioRating";
        public const string MAP = "Map";
        public const string SCROLL = "Scroll";
        public const string PLUSMINUS = "PlusMinus";
        public const string CONSTANTSUM = "ConstantSum";
        public const string CONSTANTSUMKNOB = "ConstantSumKnob";
    }

}
