/*
 * Holds a command's name and description, set once by the constructor and read-only afterwards.
 */
namespace IF.Unity.Chat.Scripts
{
    public sealed class ChatCommandInfo
    {
        public ChatCommandInfo(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }
}
