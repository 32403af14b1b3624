// Stand-in for the JSON web key manager library: the key store over an EF Core context whose
// model maps KeyMaterial (the context names the table and columns).
using Microsoft.EntityFrameworkCore;
using NetDevPack.Security.Jwt.Core.Interfaces;
using NetDevPack.Security.Jwt.Core.Model;

namespace NetDevPack.Security.Jwt.Store.EntityFrameworkCore;

public class DatabaseJsonWebKeyStore<TContext>(TContext context) : IJsonWebKeyStore where TContext : DbContext
{
    public async Task Store(KeyMaterial keyMaterial)
    {
        context.Set<KeyMaterial>().Add(keyMaterial);
        await context.SaveChangesAsync();
    }

    public Task<KeyMaterial> GetCurrent()
    {
        var now = DateTime.UtcNow;
        return context.Set<KeyMaterial>().AsNoTracking()
            // a key without its private part (as a restore from a backup gives it back) verifies but can't sign
            .Where(k => !k.IsRevoked && (k.ExpiredAt == null || k.ExpiredAt > now) && k.Parameters != null)
            .OrderByDescending(k => k.CreationDate)
            .FirstOrDefaultAsync();
    }

    public Task<KeyMaterial> Get(string keyId) =>
        context.Set<KeyMaterial>().AsNoTracking().FirstOrDefaultAsync(k => k.KeyId == keyId);
}
