/*
 * A named document whose Content holds its raw bytes, such as an encoded image.
 */
namespace Skeleton.Mobile.Framework.Data.SF.Contracts.Models
{
    public class Document
    {
        public string Name { get; set; }

        public byte[] Content { get; set; }
    }
}
