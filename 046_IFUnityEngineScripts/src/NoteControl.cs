namespace IF.Unity.Engine.Scripts
{
    public class NoteControl : StrictMonoBehaviour
    {
        /// <summary>
        /// A brief summary of this Game Object
        /// </summary>
        public string Summary = "";
    }
}
