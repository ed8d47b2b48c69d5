/*
 * Defines the manifest Type values Same and Month, which are compared by name.
 */
namespace UploadBlob
{
    public class Common
    {
        public Common() { }
            public enum UploadFileType
        {
            Same = 1,
            Month = 2
        }
    }
}
