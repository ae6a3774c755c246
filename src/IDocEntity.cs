/*
 * A document entity whose Id is stored as the document's "_id".
 */
namespace Moonlit.Data
{
    public interface IDocEntity<TKey>
    {
        TKey Id { get; }
    }
}
