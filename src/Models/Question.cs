/*
 * Data shapes for a survey question and its parts, with no behavior. A Question holds display
 * settings, validation limits and its answer state. Its Choices, Rows and Columns are ChoiceRowCol
 * entries, which can nest further Choices and carry Cells. Most flags are nullable bools, so an
 * unset value stays distinct from false. QuestionAttachment records an uploaded file tied to a
 * question code and a survey code.
 */
using Aldabex.Helpers;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace Aldabex.PollStudio.Models
{
    public class Question
    {
        public string Code { get; set; }
        public string Type { get; set; }
        public string Mode { get; set; }
        public string MapType { get; set; }
        public string AllowBack { get; set; } //yes or javascript for filter
        public string ImgRowCount { get; set; }
        public string Direction { get; set; } //H= Horizontal, V= Vertical
        /// <summary>
        /// Optional limits, where null means no value was given, which differs from 0.
        /// </summary>
        public int? Min { get; set; }
        public int? Max { get; set; }
        public string Theme { get; set; }
        public string fnc { get; set; }
        /// <summary>
        /// Not nullable, so an unset BoxLength reads as 0.
        /// </summary>
        public int BoxLength { get; set; }
        public int RepeatHeaders { get; set; }
        public string TextLength { get; set; }
        public string WordLength { get; set; }
        public string RequiredBox { get; set; }
        public bool? IsQuota { get; set; }
        public bool? SkipBack { get; set; }
        public int IncProgBar { get; set; }
        public int IncProgBar1 { get; set; }
        /// <summary>
        /// A nullable quota count whose handling depends on QuotaType.
        /// </summary>
        public int? Quota { get; set; }
        public int? QuotaType { get; set; } // 1-> Stop when achieved quota

        public string Icon { get; set; } // Q1.ico Each Q has separate icon
        /// <summary>
        /// Eleven section name slots kept as separate properties rather than a list.
        /// </summary>
        public string SectionName { get; set; }
        public string SectionName2 { get; set; }
        public string SectionName3 { get; set; }
        public string SectionName4 { get; set; }
        public string SectionName5 { get; set; }
        public string SectionName6 { get; set; }
        public string SectionName7 { get; set; }
        public string SectionName8 { get; set; }
        public string SectionName9 { get; set; }
        public string SectionName10 { get; set; }
        public string SectionName11 { get; set; }

        public bool? Screener { get; set; }
        /// <summary>
        /// The only flag here with a default: it starts as false, while the others start as null.
        /// </summary>
        public bool? RightLabel { get; set; } = false;
        public bool? Descending { get; set; }
        public bool? Required { get; set; }
        public bool? Hidden { get; set; }
        public bool? FHidden { get; set; }
        public bool? AllowDisposition { get; set; }
        /// <summary>
        /// A string, not a bool, unlike Hidden and Required.
        /// </summary>
        public string Disabled { get; set; }
        public bool? Randomize { get; set; }
        public bool? Unique { get; set; }
        public bool? Selected { get; set; }
        public bool? PageBreak { get; set; }
        public string Text { get; set; }
        public bool? Speak { get; set; }
        public string PlaceHolder { get; set; }
        /// <summary>
        /// Choices, Rows and Columns all use ChoiceRowCol, and any of them may be null when unset.
        /// </summary>
        public List<ChoiceRowCol> Choices { get; set; }
        public List<ChoiceRowCol> Rows { get; set; }
        public List<ChoiceRowCol> Columns { get; set; }
        public string Case { get; set; }      
        public string Default { get; set; }
        public string CssClass { get; set; }
        /// <summary>
        /// Typed as object, so it accepts a value of any shape.
        /// </summary>
        public object CssStyle { get; set; }
        /// <summary>
        /// Answer holds a single string, while Answers holds several untyped values, and one
        /// instance may carry both.
        /// </summary>
        public string Answer { get; set; }
        public List<object> Answers { get; set; }
        public string OtherAnswer { get; set; }
        public string PrependToAnswer { get; set; }
        public string AppendToAnswer { get; set; }
        /// <summary>
        /// A RegularExp object, the same type that ChoiceRowCol and Cell also carry.
        /// </summary>
        public RegularExp Regex { get; set; }
  
        /// <summary>
        /// Reuses InterviewFile, the same type used for synced interview files.
        /// </summary>
        public InterviewFile Attachment { get; set; }
        public string Image { get; set; }
        public string GridTitle { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public int? Duration { get; set; }
        public string Validate { get; set; }
        public string PreExit { get; set; }
        public string PreEnter { get; set; }
        public string PostEnter { get; set; }
        public string OrderBy { get; set; }
        public string OnDisplay { get; set; }
        public string OnChange { get; set; }
        public string Section { get; set; }      
        public string Group { get; set; }    
        public string Ref1 { get; set; }
        public string Ref2 { get; set; }
        public string Ref3 { get; set; }
        public string ConceptName { get; set; }
 
        public bool? fix { get; set; }
        public bool? IsHeader { get; set; }
        public bool? SliderSingleSelect { get; set; } 
        public bool? HasRowHeader { get; set; }
        public bool? HasColumnHeader { get; set; }
        public string VoiceOver { get; set; }

        public bool? Terminate { get; set; } //for disposition

        public bool? Complete { get; set; } //Complete for disposition

        // for not prompting the question to the respondent
        public bool? SilentCapture { get; set; }
        /// <summary>
        /// As with the other flags here, code reading these must treat both null and false as
        /// possible values.
        /// </summary>
        public bool? AutoNext { get; set; }
    }

    /// <summary>
    /// One entry type used for choices, rows and columns alike. Its own Choices make it recursive,
    /// so an entry can carry its own options.
    /// </summary>
    public class ChoiceRowCol
    {
        public string Code { get; set; }

        /// <summary>
        /// CountryCode, Country and StateCode are plain strings, with no checks between them.
        /// </summary>
        public string CountryCode { get; set; }
        public string Country { get; set; }
        public string StateCode { get; set; }

        public string Type { get; set; }
        public string Mode { get; set; }
        public int? Min { get; set; }
        public int? Max { get; set; }
        public int? Quota { get; set; }
        public string ImgRowCount { get; set; }

        public string TextLength { get; set; }
        public string WordLength { get; set; }
        public bool? Required { get; set; }
        /// <summary>
        /// Not nullable, so NotRequiredcode and BoxLength read 0 when unset.
        /// </summary>
        public int NotRequiredcode { get; set; }
        public int BoxLength { get; set; }
        public bool? Hidden { get; set; }
        public string Disabled { get; set; }
        public bool? Randomize { get; set; }
        public bool? Selected { get; set; }
        public string RequiredBox { get; set; }
        public string fnc { get; set; }
        public string Text { get; set; }
        public string PostText { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Nested entries of the same type, and nothing here limits the depth.
        /// </summary>
        public List<ChoiceRowCol> Choices { get; set; }
        public string CssClass { get; set; }
        public object CssStyle { get; set; }
        public string Answer { get; set; }
        public string OtherAnswer { get; set; }
        public string OnChange { get; set; }
        public List<Cell> Cells { get; set; } //For Questions -> Grid ( containing dropdown ot textbox controls) and grid ( containing both radio and checkbox)
        public string List { get; set; } // for creating groups of question like in matrix question

        /// <summary>
        /// A free string with no enforced set of values.
        /// </summary>
        public string Pick { get; set; }

        public bool? Exclusive { get; set; } // for Multi option question ( Last answer will be exclusive ) e2.2=None
        public bool? Other { get; set; }
        public bool? fix { get; set; }
        public bool? IsHeader { get; set; }

        // for slider
        public bool? SliderSingleSelect { get; set; }

        public string Image { get; set; }

        // for inscreen Pricing
        public int? Group { get; set; }
        public int? Floor { get; set; }
        public int? Ceil { get; set; }
        /// <summary>
        /// Floor, Ceil and SelectedAnswer are nullable and are not checked against each other, so
        /// SelectedAnswer can fall outside Floor..Ceil.
        /// </summary>
        public int? SelectedAnswer { get; set; }

        //Dialer Disposition colors
        public string Color { get; set; }
        /// <summary>
        /// Nullable, so an entry without a sort order can be told apart from order 0.
        /// </summary>
        public int? SortOrder { get; set; }

        public string Ref1 { get; set; }
        public string Ref2 { get; set; }
        public string Ref3 { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public RegularExp Regex { get; set; }

    }

    /// <summary>
    /// A single cell with its own answer, limits and pricing fields, and no nested entries.
    /// </summary>
    public class Cell
    {
        public string Code { get; set; }
        public string Answer { get; set; }
        public bool? Selected { get; set; }
        public int? Min { get; set; }
        public int? Floor { get; set; }
        public int? Ceil { get; set; }
        public int? SelectedAnswer { get; set; }
        /// <summary>
        /// Not nullable, unlike the other numeric limits, so it reads 0 when unset.
        /// </summary>
        public int NotRequiredcode { get; set; }
        public int? Max { get; set; }
        public int? Quota { get; set; }
        public string Icon { get; set; }

        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public RegularExp Regex { get; set; }
    }

    /// <summary>
    /// Metadata for a file attached to a question, keyed by an integer Id and linked by the
    /// QuestCode and SurveyCode strings.
    /// </summary>
    public class QuestionAttachment
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        public string Src { get; set; }
        public int ContentLength { get; set; }
        public string QuestCode { get; set; }
        public string SurveyCode { get; set; }
        public int? CreatedById { get; set; }
        /// <summary>
        /// CreatedBy and LastModifiedBy are virtual references to AuthUser kept beside the id
        /// fields, and nothing here keeps the two in step.
        /// </summary>
        public virtual AuthUser CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? LastModifiedById { get; set; }
        public virtual AuthUser LastModifiedBy { get; set; }
        public DateTime? LastModifiedOn { get; set; }

        /// <summary>
        /// New attachments are active by default.
        /// </summary>
        public bool Active { get; set; } = true;

    }

}
