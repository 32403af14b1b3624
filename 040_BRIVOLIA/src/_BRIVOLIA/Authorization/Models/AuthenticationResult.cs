/*
 * Bundles an access token with a refresh token and its expiry.
 */
using System;

namespace _BRIVOLIA.Authorization.Models;

public record AuthenticationResult(AccessToken AccessToken, string RefreshToken, DateTimeOffset RefreshTokenExpires);
