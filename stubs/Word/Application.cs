// A stand-in for Word's Application object, which exists only inside Word: a selection with
// its text and font name, the two things the add-in's button reads and sets.
namespace Word
{
    public class Application
    {
        public Selection Selection = new Selection();
    }

    public class Selection
    {
        public string Text;
        public Font Font = new Font();
    }

    public class Font
    {
        public string Name;
    }
}
