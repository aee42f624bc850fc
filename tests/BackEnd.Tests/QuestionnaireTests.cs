/*
 * Tests how a questionnaire definition is expanded and validated. Reusable list references are
 * replaced by their choices, loops copy a range of questions once per list item, and each question
 * yields analysis variables with value labels. Invalid input is rejected with a CustomException
 * whose exact message is checked.
 */
using System.Collections.Generic;
using System.Linq;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using Xunit;

namespace BackEnd.Tests
{
    public class QuestionnaireTests
    {
        /// <summary>
        /// Builds a choice with the given code, using the text "Choice &lt;code&gt;" when none is
        /// passed.
        /// </summary>
        private static ChoiceRowCol Choice(string code, string text = null)
        {
            return new ChoiceRowCol { Code = code, Text = text ?? "Choice " + code };
        }

        [Fact]
        public void FormatQuestionnaire_ExpandsReusableListsAndLoops()
        {
            // Brands has three choices, the third hidden. Sizes points at "Sizes#ITR_CODE#", which
            // resolves per loop item to Sizes1 or Sizes2. Pack1 and Pack2 both refer to Sizes.
            var questionnaire = new Questionnaire
            {
                Lists = new List<ReusableList>
                {
                    new ReusableList { Code = "Brands", Choices = new List<ChoiceRowCol> { new ChoiceRowCol { Code = "1", Text = "Alpha", Hidden = false }, Choice("2", "Beta"), new ChoiceRowCol { Code = "3", Text = "Gamma", Hidden = true } } },
                    new ReusableList { Code = "Sizes1", Choices = new List<ChoiceRowCol> { Choice("11", "Alpha small") } },
                    new ReusableList { Code = "Sizes2", Choices = new List<ChoiceRowCol> { Choice("21", "Beta small") } },
                    new ReusableList { Code = "Sizes", Choices = new List<ChoiceRowCol> { new ChoiceRowCol { List = "Sizes#ITR_CODE#" } } },
                    new ReusableList { Code = "Pack1", Choices = new List<ChoiceRowCol> { new ChoiceRowCol { List = "Sizes" } } },
                    new ReusableList { Code = "Pack2", Choices = new List<ChoiceRowCol> { new ChoiceRowCol { List = "Sizes" } } }
                },
                Questions = new List<Question>
                {
                    new Question { Code = "Q1", Type = "SingleSelect", Choices = new List<ChoiceRowCol> { new ChoiceRowCol { List = "Brands" }, Choice("9", "None") } },
                    new Question { Code = "Q2", Type = "SingleSelect", Choices = new List<ChoiceRowCol> { new ChoiceRowCol { Code = "1", Text = "Yes", Choices = new List<ChoiceRowCol> { Choice("11", "Often") } } } },
                    new Question { Code = "Q3", Type = "SingleSelect", Choices = new List<ChoiceRowCol> { new ChoiceRowCol { List = "Pack#ITR_CODE#" } } }
                },
                Loops = new List<Loop> { new Loop { From = "Q2", To = "Q3", List = "Brands" } }
            };

            // FormatQuestionnaire changes the questionnaire in place.
            QuestionDAL.FormatQuestionnaire(questionnaire);

            // The Brands reference is replaced by all three of its choices, the hidden one
            // included, placed ahead of the literal choice 9.
            Assert.Equal(new[] { "1", "2", "3", "9" }, questionnaire.Questions[0].Choices.Select(x => x.Code));
            Assert.Equal("Beta", questionnaire.Questions[0].Choices[1].Text);
            // The loop runs once per visible Brands item, so hidden Gamma gets no copy. Q2 and Q3
            // are replaced by Q2x1, Q3x1, Q2x2 and Q3x2, each code suffixed with "x" and the item
            // number.
            Assert.Equal(new[] { "Q1", "Q2x1", "Q3x1", "Q2x2", "Q3x2" }, questionnaire.Questions.Select(x => x.Code));
            Assert.Equal("Yes", questionnaire.Questions[3].Choices[0].Text);
            // The copies keep nested choices.
            Assert.Equal("Often", questionnaire.Questions[3].Choices[0].Choices[0].Text);
            // In item 1 (code 1), "Pack#ITR_CODE#" becomes Pack1, and its "Sizes" entry then
            // becomes "Sizes1", giving "Alpha small". Item 2 gives "Beta small", so the token is
            // also resolved inside nested lists.
            Assert.Equal(new[] { "Alpha small", "Beta small" }, new[] { questionnaire.Questions[2], questionnaire.Questions[4] }.Select(x => x.Choices.Single().Text));
        }

        [Fact]
        public void FormatQuestionnaire_RejectsAMissingListAndAReversedLoop()
        {
            var questionnaire = new Questionnaire
            {
                Lists = new List<ReusableList>(),
                Questions = new List<Question> { new Question { Code = "Q1", Type = "SingleSelect", Choices = new List<ChoiceRowCol> { new ChoiceRowCol { List = "Cities" } } } }
            };

            // A reference to an unknown list fails, and the message names the list.
            var ex = Assert.Throws<CustomException>(() => QuestionDAL.FormatQuestionnaire(questionnaire));
            Assert.Equal("List Cities does not exist", ex.Message);

            questionnaire = new Questionnaire
            {
                Lists = new List<ReusableList> { new ReusableList { Code = "Brands", Choices = new List<ChoiceRowCol> { Choice("1") } } },
                Questions = new List<Question> { new Question { Code = "Q1", Type = "OpenEnd" }, new Question { Code = "Q2", Type = "OpenEnd" } },
                Loops = new List<Loop> { new Loop { From = "Q2", To = "Q1", List = "Brands" } }
            };
            // A loop whose From question comes after its To question is rejected, and the message
            // numbers it as loop 1. The message is matched exactly.
            ex = Assert.Throws<CustomException>(() => QuestionDAL.FormatQuestionnaire(questionnaire));
            Assert.Equal("Invalid loop 1. From and To should be reveresed", ex.Message);
        }

        [Fact]
        public void GetQuestionMap_NamesADuplicateCode()
        {
            var questionnaire = new Questionnaire { Questions = new List<Question> { new Question { Code = "Q1" }, new Question { Code = "Q1" } } };

            // ThrowsAny is used because only the message, not the exception type, is checked.
            var ex = Assert.ThrowsAny<System.Exception>(() => questionnaire.GetQuestionMap());
            Assert.Equal("Duplicate question code Q1", ex.Message);
        }

        [Fact]
        public void GetPossibleVariables_BuildsASingleSelectWithOtherAndAGrid()
        {
            var questions = new List<Question>
            {
                new Question { Code = "Q1", Type = "SingleSelect", Text = "<b>Gender</b>", Choices = new List<ChoiceRowCol> { Choice("1", "Male"), Choice("2", "Female"), new ChoiceRowCol { Code = "3", Text = "Other", Other = true } } },
                new Question
                {
                    Code = "G1", Type = "Grid", Direction = "Row", Text = "Rate",
                    Rows = new List<ChoiceRowCol> { new ChoiceRowCol { Code = "1", Text = "Taste", Type = "SingleSelect" }, new ChoiceRowCol { Code = "2", Text = "Price", Type = "MultiSelect" } },
                    Columns = new List<ChoiceRowCol> { Choice("1", "Good"), Choice("2", "Bad") }
                },
                new Question
                {
                    Code = "G2", Type = "Grid", Mode = "DragDropOld", Direction = "Row", Text = "Order",
                    Rows = new List<ChoiceRowCol> { new ChoiceRowCol { Code = "1", Text = "Taste", Type = "MultiSelect" } },
                    Columns = new List<ChoiceRowCol> { Choice("1", "First"), Choice("2", "Second") }
                }
            };

            var variables = new VariableLabelDAL("QT").GetPossibleVariables(questions);

            // A single select gives one variable, plus "_other" for a choice marked Other. A grid
            // by row gives one variable for a single-select row (G1_r1) and one per column for a
            // multi-select row (G1_r2_c1, G1_r2_c2). The DragDropOld grid gives one variable for
            // its multi-select row.
            Assert.Equal(new[] { "Q1", "Q1_other", "G1_r1", "G1_r2_c1", "G1_r2_c2", "G2_r1" }, variables.Select(x => x.Name));
            var q1 = variables[0];
            // HTML tags are stripped from the question text to form the label.
            Assert.Equal("Gender", q1.Label);
            Assert.Equal("Numeric", q1.Type);
            Assert.Equal(new[] { "1:Male", "2:Female", "3:Other" }, q1.ValueLabels.Select(x => x.Value + ":" + x.Label));
            Assert.Equal(new[] { "1:Good", "2:Bad" }, variables[2].ValueLabels.Select(x => x.Value + ":" + x.Label));
            // A per-column variable of a multi-select row is yes/no, labelled 1 Yes and 0 No.
            Assert.Equal(new[] { "1:Yes", "0:No" }, variables[3].ValueLabels.Select(x => x.Value + ":" + x.Label));
        }

        [Fact]
        public void GetPossibleVariables_RejectsAnUnknownTypeAndANonIntegerCode()
        {
            var dal = new VariableLabelDAL("QT");

            // An unknown question type is rejected with the type named in the message.
            var badType = Assert.Throws<CustomException>(() => dal.GetPossibleVariables(new List<Question> { new Question { Code = "Q1", Type = "Matrix" } }));
            Assert.Equal("Invalid Question Type: Matrix", badType.Message);

            // Choice codes must parse as whole numbers, and the message names the code that fails,
            // here "a".
            var badCode = Assert.Throws<CustomException>(() => dal.GetPossibleVariables(new List<Question> { new Question { Code = "Q1", Type = "SingleSelect", Choices = new List<ChoiceRowCol> { Choice("1"), Choice("a") } } }));
            Assert.Equal("Codes in Choices of Question Q1 must be whole number: a", badCode.Message);
        }
    }
}
