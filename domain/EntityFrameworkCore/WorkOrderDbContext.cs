/*
 * Maps the work-order entities and the dynamic-form Form, FormTag and Tag rows onto one Entity
 * Framework Core context. OnModelCreating wires each aggregate's child collections as cascading
 * one-to-many relations and adds the indexes the repositories query by. It then walks every entity
 * type to turn off store-generated Guid keys and give extra-property columns a default, before
 * calling AbpDbContext's own configuration.
 */
using Jalrinix.DynamicForm.Forms;
using Jalrinix.DynamicForm.Tags;
using Jalrinix.WorkOrder.AssetAndDevices;
using Jalrinix.WorkOrder.Categories;
using Jalrinix.WorkOrder.Orders;
using Jalrinix.WorkOrder.Processing;
using Jalrinix.WorkOrder.ReturnVisits;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.WorkOrder.EntityFrameworkCore;

/// <summary>The work-order database (SQLite, schema by EnsureCreated); also holds the dynamic-form rows it reads.</summary>
public class WorkOrderDbContext : AbpDbContext<WorkOrderDbContext>
{
    public DbSet<Order> Orders { get; set; }
    public DbSet<OrderLog> OrderLogs { get; set; }
    public DbSet<OrderProcess> OrderProcesses { get; set; }
    public DbSet<OrderProcessRecord> OrderProcessRecords { get; set; }
    public DbSet<OrderTransformation> OrderTransformations { get; set; }
    public DbSet<OrderPauseRecord> OrderPauseRecords { get; set; }
    public DbSet<Category> Categories { get; set; }
    public DbSet<CategoryForm> CategoryForms { get; set; }
    public DbSet<ReturnVisit> ReturnVisits { get; set; }
    public DbSet<Device> Devices { get; set; }
    public DbSet<Form> Forms { get; set; }
    public DbSet<FormTag> FormTags { get; set; }
    public DbSet<Tag> Tags { get; set; }

    public WorkOrderDbContext(DbContextOptions<WorkOrderDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<Order>(b =>
        {
            // Unique, so saving a second order with the same Code fails; this makes
            // FindByCodeAsync return at most one match.
            b.HasIndex(x => x.Code).IsUnique();
            // Not unique: several orders may share a CreateToken, and FindByCreateTokenAsync
            // returns the newest of them.
            b.HasIndex(x => x.CreateToken);
            // Cascade on each child relation means deleting an order row also deletes its tags,
            // attachments, duty users and other child rows.
            b.HasMany(x => x.Tags).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Attachments).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.DutyUsers).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.DutyWithUsers).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.CopyToUsers).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.CompleteTodos).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Todos).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.ExtraForms).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Articles).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.SpareParts).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Cascade);
        });
        // Tag has no collection back to OrderTag; this relation is what lets IncludeDetails call
        // ThenInclude(x => x.Tag).
        builder.Entity<OrderTag>().HasOne(x => x.Tag).WithMany().HasForeignKey(x => x.TagId);
        builder.Entity<OrderLog>().HasIndex(x => x.OrderId);
        builder.Entity<OrderProcess>(b =>
        {
            b.HasIndex(x => x.OrderId);
            // A process's extra forms are keyed by ProcessId and are deleted with the process.
            b.HasMany(x => x.ExtraForms).WithOne().HasForeignKey(x => x.ProcessId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<OrderProcessRecord>(b =>
        {
            b.HasIndex(x => x.OrderId);
            // Record tags and record helper users are keyed by RecordId and are deleted with their
            // record.
            b.HasMany(x => x.Tags).WithOne().HasForeignKey(x => x.RecordId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.DutyWithUsers).WithOne().HasForeignKey(x => x.RecordId).OnDelete(DeleteBehavior.Cascade);
        });
        // These two indexes back GetLastAsync (by ProcessId) and GetLastPauseRecordAsync (by
        // OrderProcessId).
        builder.Entity<OrderTransformation>().HasIndex(x => x.ProcessId);
        builder.Entity<OrderPauseRecord>().HasIndex(x => x.OrderProcessId);
        builder.Entity<Category>().HasMany(x => x.Forms).WithOne().HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Cascade);
        // Composite key, so each category can link a given form only once.
        builder.Entity<CategoryForm>().HasKey(x => new { x.CategoryId, x.FormId });
        // The form's tag rows are keyed by FormId and are deleted with the form.
        builder.Entity<Form>().HasMany(x => x.Tags).WithOne().HasForeignKey(x => x.FormId).OnDelete(DeleteBehavior.Cascade);

        // Iterates over a copied list, so configuring types inside the loop does not change the
        // collection being enumerated.
        foreach (var type in builder.Model.GetEntityTypes().ToList())
        {
            // Ids are set by the code (GuidGenerator or the entity), never by the store: new children found through
            // a navigation must be inserted, not updated.
            if (type.FindPrimaryKey()?.Properties is [{ Name: "Id", ClrType: var t }] && t == typeof(Guid))
                builder.Entity(type.ClrType).Property("Id").ValueGeneratedNever();
            // Rows inserted by hand (forms) may leave the extra properties out.
            if (typeof(IHasExtraProperties).IsAssignableFrom(type.ClrType))
                builder.Entity(type.ClrType).Property(nameof(IHasExtraProperties.ExtraProperties)).HasDefaultValueSql("'{}'");
        }
        base.OnModelCreating(builder);
    }
}
