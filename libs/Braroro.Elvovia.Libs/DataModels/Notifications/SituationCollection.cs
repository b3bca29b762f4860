/*
 * Wraps a list of situation messages and can be built empty, from one message, or from a sequence.
 * The constructors add to the list that the property initializer has already created.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class SituationCollection
    {
        public SituationCollection()
        {
        }

        public SituationCollection(SituationMessage message)
        {
            this.Items.Add(message);
        }

        public SituationCollection(IEnumerable<SituationMessage> messages)
        {
            this.Items.AddRange(messages);
        }

        public List<SituationMessage> Items { get; set; } = new List<SituationMessage>();
    }
}
