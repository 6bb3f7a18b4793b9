/*
 * Plain data classes describe progress cards and questions with selectable options; they hold only
 * settable properties and no behavior.
 */
using System;
using System.Collections.Generic;
using ExcelAiAddin.Utils;

namespace ExcelAiAddin.Orchestrator
{
    public class ProgressInfo
    {
        /// <summary>
        /// Type is a free string, and these classes enforce no set of allowed values.
        /// </summary>
        public string Type { get; set; }
        public string Text { get; set; }
        public string? Details { get; set; }
        public bool IsExpandable { get; set; }  // whether the card can be expanded
    }

    public class QuestionOptionInfo
    {
        public string Label { get; set; }
        public string? Description { get; set; }
    }

    public class QuestionInfo
    {
        public string Id { get; set; }
        public string? Header { get; set; }
        public string Question { get; set; }
        public List<QuestionOptionInfo> Options { get; set; }
        public bool Multiple { get; set; }
        public bool Custom { get; set; }
    }
}
