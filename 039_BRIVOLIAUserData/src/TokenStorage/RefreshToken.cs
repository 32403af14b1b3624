/*
 * Maps refresh tokens to the private.refresh_tokens table for Entity Framework Core, with a unique
 * index on the token string, and exposes them through a DbContext. A token is active only while it
 * is not revoked and not yet expired at the time the caller supplies.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.UserData.TokenStorage
{

	[Microsoft.EntityFrameworkCore.Index(nameof(RefreshToken.Token), IsUnique = true)]
	[System.ComponentModel.DataAnnotations.Schema.Table("refresh_tokens", Schema = "private")]
	public class RefreshToken
	{
		[Key]
		[Column("id")]
		public int Id { get; set; }

		[Required]
		[Column("username")]
		public required string Username { get; set; }

		[Column("display_name")]
		public string? DisplayName { get; set; }

		[Required]
		[Column("token")]
		public required string Token { get; set; }
		[Required]
		[Column("created")]
		public required DateTimeOffset Created { get; set; }

		[Required]
		[Column("created_by_useragent")]
		public required string CreatedByUserAgent { get; set; }

		[Required]
		[Column("created_by_ip")]
		public required string CreatedByIp { get; set; }

		[Required]
		[Column("used")]
		public required DateTimeOffset Used { get; set; }

		[Required]
		[Column("used_by_useragent")]
		public required string UsedByUserAgent { get; set; }

		[Required]
		[Column("used_by_ip")]
		public required string UsedByIp { get; set; }

		[Required]
		[Column("expires")]
		public required DateTimeOffset Expires { get; set; }

		/// <summary>
		/// A null value means the token was never revoked. IsRevoked checks only this column, not
		/// the revoking IP or the reason.
		/// </summary>
		[Column("revoked")]
		public DateTimeOffset? Revoked { get; set; }

		[Column("revoked_by_ip")]
		public string? RevokedByIp { get; set; }

		[Column("reason_revoked")]
		public RevokeReason? ReasonRevoked { get; set; }

		/// <summary>
		/// Stored as a flag only. None of the checks below use it.
		/// </summary>
		[Column("sliding_exp")]
		public bool SlidingExpiration { get; set; }

		/// <summary>
		/// Expiry is inclusive: a time equal to Expires already counts as expired.
		/// </summary>
		public bool IsExpired(DateTimeOffset now) => now >= Expires;
		public bool IsRevoked => Revoked.HasValue;
		/// <summary>
		/// For example, a token expiring at 10:00 with no revocation is active at 9:59 and not at
		/// 10:00.
		/// </summary>
		public bool IsActive(DateTimeOffset now) => !IsRevoked && !IsExpired(now);

	}

	/// <summary>
	/// Options such as the provider and connection are supplied from outside through the
	/// constructor.
	/// </summary>
	internal class RefreshTokenDataContext : DbContext
	{
		public RefreshTokenDataContext(DbContextOptions<RefreshTokenDataContext> options)
			: base(options)
		{
		}
		public DbSet<RefreshToken> RefreshTokens { get; set; }
	}
}
