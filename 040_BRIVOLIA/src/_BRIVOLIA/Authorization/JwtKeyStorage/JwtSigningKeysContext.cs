/*
 * The signing keys of the web tokens in PostgreSQL (private.jwt_signing_keys), read and written by
 * the key store; the programs pool this context (AddDbContextPool with UseNpgsql, the connection
 * from the registered data source).
 */
using Microsoft.EntityFrameworkCore;
using NetDevPack.Security.Jwt.Core.Model;

namespace _BRIVOLIA.Authorization.JwtKeyStorage;

public class JwtSigningKeysContext(DbContextOptions<JwtSigningKeysContext> options) : DbContext(options)
{
    public DbSet<KeyMaterial> SecurityKeys { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        var key = modelBuilder.Entity<KeyMaterial>().ToTable("jwt_signing_keys", "private");
        key.HasKey(k => k.KeyId);
        key.Property(k => k.KeyId).HasColumnName("key_id");
        key.Property(k => k.Type).HasColumnName("type");
        key.Property(k => k.Parameters).HasColumnName("parameters");
        key.Property(k => k.PublicKey).HasColumnName("public_key");
        key.Property(k => k.IsRevoked).HasColumnName("is_revoked");
        key.Property(k => k.RevokedReason).HasColumnName("revoked_reason");
        key.Property(k => k.CreationDate).HasColumnName("creation_date");
        key.Property(k => k.ExpiredAt).HasColumnName("expired_at");
    }
}
