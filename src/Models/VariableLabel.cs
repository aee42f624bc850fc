/*
 * Plain records for variables and questions: SysVar is built through its constructor, while Quest
 * and VariableLabel are MongoDB documents whose extra stored fields are ignored on read.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace Aldabex.PollStudio.Models
{
    public class SysVar
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public bool Versioned { get; set; }
        /// <summary>
        /// Versioned is false unless passed; with no parameterless constructor, every SysVar needs
        /// a name, label and type.
        /// </summary>
        public SysVar(string _name, string _label, string _type, bool _versioned = false)
        {
            this.Name = _name;
            this.Label = _label;
            this.Type = _type;
            this.Versioned = _versioned;
        }
    }

    [BsonIgnoreExtraElements]
    public class Quest
    {
        [BsonId]
        public string Code { get; set; }
        public string Text { get; set; }
        public string Type { get; set; }
        public string Mode { get; set; }
        public string Direction { get; set; }
        public int Order { get; set; }
        public bool? Deleted { get; set; }
        public string TransId { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class VariableLabel
    {
        /// <summary>
        /// Name is the document's _id, so each name appears once per collection.
        /// </summary>
        [BsonId]
        public string Name { get; set; }
        public string Label { get; set; }
        public string SpssLabel { get; set; }
        public string Type { get; set; }
        public string Color { get; set; }
        public string QuestCode { get; set; }
        public int Order { get; set; }
        public int? Width { get; set; }
        public int? Quota { get; set; }
        public bool? Deleted { get; set; }
        public string TransId { get; set; }
        /// <summary>
        /// Value labels are kept inside the variable's own document.
        /// </summary>
        public List<ValueLabel> ValueLabels { get; set; }
    }
}
