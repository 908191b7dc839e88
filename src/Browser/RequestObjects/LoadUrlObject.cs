/*
 * Holds the request data of a LoadUrl message; a null Url skips navigation.
 */
namespace Browser.RequestObjects
{
    class LoadUrlObject
    {
        public string Url { get; set; }
    }
}
