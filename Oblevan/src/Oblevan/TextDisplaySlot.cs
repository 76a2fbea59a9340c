using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Oblevan{
    /// <summary>
    /// One labelled value; the unit decides whether the value is formatted as a number with a unit
    /// suffix.
    /// </summary>
    public class TextDisplayField{
        public string label{
            get; set;
        }
        public object content{
            get; set;
        }
        public Unit unit{
            get; set;
        }
        // constructor
        public TextDisplayField(){}
        public TextDisplayField(string label, object content, Unit unit = Unit.None){
            this.label = label;
            this.content = content;
            this.unit = unit;
        }
    }

    /// <summary>
    /// Renders a title and a list of fields into one rich-text string on a TextMeshPro label.
    /// </summary>
    public class TextDisplaySlot{
        #region Members Display
        // readables
        private TextMeshProUGUI textObject;
        private string title;
        private List<TextDisplayField> textFields;
        public bool isVisible{
            get{return textObject.enabled;}
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Construct a TextRepr for a TextObject.
        /// </summary>
        /// <param name="textObject">The textObject reference.</param>
        public TextDisplaySlot(TextMeshProUGUI textObject){
            this.textObject = textObject;
            // Rich text is required because the output uses line-height, size and smallcaps tags.
            this.textObject.richText = true;
        }
        #endregion
        #region Mutators
        /// <summary>
        /// Set the visibility attribute of this representation.
        /// </summary>
        /// <param name="value">Boolean that indicates wether this representation is visible.</param>
        public void SetVisible(bool value){
            this.textObject.enabled = value;
        }
        /// <summary>
        /// Set the title attribute of this representation.
        /// </summary>
        /// <param name="title">String that will be used for the title.</param>
        public void SetTitle(string title){
            this.title = title;
            // Setting either the title or the fields rebuilds the whole text from both.
            ParseAndSetFields();
        }
        /// <summary>
        /// Set the fields of this representation.
        /// </summary>
        /// <param name="textFields">Fields that will be used for the content.</param>
        public void SetFields(List<TextDisplayField> textFields){
            this.textFields = textFields;
            ParseAndSetFields();
        }
        private void ParseAndSetFields(){
            string result = "";

            if (title != null){
                // The smallcaps tag opened here is closed at the end, so it covers the field lines
                // as well.
                result = string.Format("<line-height=150%><size=16>{0}</size>\n<line-height=100%>", title.ToUpper()+"<smallcaps>" );
            }
            if (textFields != null){
                int i = 0;
                foreach(var field in textFields){
                    string label = field.label;
                    string content = null;
                    string postfix = null;
                    
                    if (field.unit == Unit.None){
                        // Fields without a unit use ToString directly, so a null content throws
                        // here.
                        content = field.content.ToString();
                    } else {
                        // Only an exact float gets rounding; doubles or ints fall through to
                        // ToString.
                        if (field.content.GetType() == typeof(float)){
                            float fContent = (float) field.content;

                            // Labels containing "Area" round to whole numbers, e.g. 12.6 becomes
                            // "13"; other floats keep up to two decimals, e.g. 3.14159 becomes
                            // "3.14" and 2.0 becomes "2".
                            content = field.label.Contains("Area") ? string.Format("{0:0}", fContent)
                                                                    : string.Format("{0:0.##}", fContent);
                            
                        } else {
                            content = field.content.ToString().Trim();
                        }
                        postfix = UnitHelper.GetShorthand(field.unit);
                    }
                    
                    // A null postfix adds nothing, so unitless fields end right after the content,
                    // e.g. "Name: X", while a field with a unit reads "Area: 13" followed by the
                    // unit's shorthand.
                    string fieldResult = label + ": " + content + postfix;
                    result += fieldResult;
                    ++i;
                    // A newline goes only between fields, so the text never ends with an empty
                    // line.
                    if (i < textFields.Count){
                        result += "\n";
                    }
                }
            }
            // The closing tag is always added, even when no title opened it.
            result += "</smallcaps>";
            textObject.text = result;
        }
        #endregion
        #region Utility
        /// <summary>
        /// Clear the content of this representation.
        /// </summary>
        public void Clear(){
            // Only the shown text is emptied; title and fields are kept and return on the next
            // SetTitle or SetFields.
            this.textObject.text = "";
        }
        #endregion
    }
}
