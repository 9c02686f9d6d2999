namespace GarmeVik.Services
{
    //
    // Common fields of all guide nodes
    //
    public class BaseNode
    {
        /// <summary>
        /// Title is the text shown for the node.
        /// </summary>
        public string Title { get; set; }

        public string Url { get; set; }
    }
}
