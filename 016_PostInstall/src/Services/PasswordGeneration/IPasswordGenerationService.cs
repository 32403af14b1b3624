/*
 * Supplies a default auth id and password, and random passwords between a minimum and maximum
 * length with options.
 */
using GenericUtilsNet;

namespace PostInstall.Services.PasswordGeneration;

public interface IPasswordGenerationService {
	string DefaultAuthId();

	string DefaultPassword();

	string GenerateRandomPassword(int minLen, int maxLen, PasswordGenerationOptions options);
}
