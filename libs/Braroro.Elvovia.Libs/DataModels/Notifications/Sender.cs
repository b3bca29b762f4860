/*
 * Describes who sent a situation: an id, a description, and a named type with its own description.
 */
namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class Sender
    {
        public int Id { get; set; }

        public string Description { get; set; }

        public SenderType Type { get; set; }
    }

    public class SenderType
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
