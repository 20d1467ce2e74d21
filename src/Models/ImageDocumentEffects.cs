/*
 * Image edit operations, crop and resize, for document images.
 */
namespace Skeleton.Mobile.Framework.Data.SF.Models
{
    public enum ImageDocumentEffects
    {
        Crop,
        Resize      
    }
}
