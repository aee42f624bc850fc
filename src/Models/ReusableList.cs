/*
 * A code paired with a list of ChoiceRowCol entries.
 */
using System.Collections.Generic;

namespace Aldabex.PollStudio.Models
{
    public class ReusableList
    {
        public string Code { get; set; }
        public List<ChoiceRowCol> Choices { get; set; }
    }
}
