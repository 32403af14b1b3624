/*
 * Reloads the nginx server for a given application bin path, or starts it.
 */
namespace PostInstall;

public interface INginxHelper {
	void ReloadNginx(string appBin);

	void StartNginx();
}
