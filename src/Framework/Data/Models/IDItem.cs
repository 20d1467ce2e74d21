/*
 * A value of type T paired with the text shown for it.
 */
namespace Skeleton.Mobile.Framework.Data.Models
{
    public class IDItem<T>
    {
        public T ID { get; set; }

        public string DisplayName { get; set; }
    }
}
