/*
 * Declares the fields every stored record exposes: id and code, name, audit users and timestamps,
 * status, and a read-only Text.
 */
namespace Melnoren.Apis.Entities.Abstractions;

public interface IEntity
{
    public string Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public string? CreatedBy { get; set; }
    public string? LastModifiedBy { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime LastModified { get; set; }
    public string Status { get; set; }
    public string Text { get; }
}
