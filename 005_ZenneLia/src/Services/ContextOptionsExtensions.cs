using Microsoft.EntityFrameworkCore;
using PSWData.Entity;

namespace ZenneLia.Services;

public static class ContextOptionsExtensions
{
    /// <summary>
    /// Writes only the named fields of the entity, in a context of its own.
    /// </summary>
    public static T Patch<T>(this DbContextOptions<PSWDataContext> options, T entity, string[] fieldsToUpdate) where T : class
    {
        using var context = new PSWDataContext(options);
        var entry = context.Attach(entity);
        foreach (var field in fieldsToUpdate)
        {
            entry.Property(field).IsModified = true;
        }

        context.SaveChanges();
        return entity;
    }
}
