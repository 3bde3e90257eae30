/*
 * Resolves the scene's token manager each time the modal is enabled, and offers retry and log-out
 * button handlers that pass the request on to it. Both handlers only log a warning and return when
 * no manager was found. Retry clears the manager's token acquire fail count and then starts
 * authentication again.
 */
using IF.Unity.Authentication.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Dialog.Scripts;

using UnityEngine;

namespace Shared.Scripts
{
    /// <summary>
    /// Control for the token refresh failed modal.
    /// </summary>
    public class TokenRefreshFailedModalControl : ModalDialogControl
    {
        /// <summary>
        /// Token manager.
        /// </summary>
        private TokenManagerControl _tokenManager;

        /// <inheritdoc />
        protected override void OnEnable()
        {
            base.OnEnable();

            // The lookup runs again on every enable, so a manager added after an earlier enable is
            // found the next time the modal opens.
            _tokenManager = this.GetSingleInstanceComponent<TokenManagerControl>(true, true);
        }

        /// <summary>
        /// Handle the retry login action.
        /// </summary>
        public void OnRetryLogin()
        {
            // The field is still null here if OnEnable has not run yet or the lookup found no
            // manager.
            if (_tokenManager == null)
            {
                Debug.LogWarning("[TokenRefreshFailedModalControl] No token manager resolved, so the retry " +
                    "did nothing. The dialog will still close.");

                return;
            }

            // The fail count is cleared before Authenticate is called, so this new attempt does
            // not start from the earlier failure count.
            _tokenManager.InvalidateTokenAcquireFailCount();
            _tokenManager.Authenticate();
        }

        /// <summary>
        /// Handle the log out action.
        /// </summary>
        public void OnLogOut()
        {
            if (_tokenManager == null)
            {
                Debug.LogWarning("[TokenRefreshFailedModalControl] No token manager resolved, so the log-out " +
                    "did nothing. The dialog will still close.");

                return;
            }

            _tokenManager.LogOut();
        }
    }
}
