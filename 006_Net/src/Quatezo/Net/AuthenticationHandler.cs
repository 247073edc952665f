/*
 * Turns credentials into an ordered array of SSH.NET authentication methods. A public-key method
 * comes first when a key path is given, then password and keyboard-interactive methods when a
 * password is given, so the key is offered before the password. The password method is also handed
 * to the UserAccountHandler through Attach.
 */
using System.Collections.Generic;
using Renci.SshNet;

namespace Quatezo.Net
{
    /// <summary>
    /// Builds the SSH authentication methods for a user: public key from a private key file,
    /// password, and keyboard-interactive answered with the password.
    /// </summary>
    internal class AuthenticationHandler
    {
        internal AuthenticationMethod[] CreateMethods(string userName, string password, string privateKeyPath, string passphrase, UserAccountHandler account)
        {
            List<AuthenticationMethod> methods = new List<AuthenticationMethod>();
            if (!string.IsNullOrEmpty(privateKeyPath))
            {
                // An empty passphrase counts as none, so the key file is opened without one.
                PrivateKeyFile key = string.IsNullOrEmpty(passphrase) ? new PrivateKeyFile(privateKeyPath) : new PrivateKeyFile(privateKeyPath, passphrase);
                methods.Add(new PrivateKeyAuthenticationMethod(userName, key));
            }
            // Only null leaves the password methods out, so an empty password still adds both;
            // with no key path and a null password the returned array is empty.
            if (password != null)
            {
                PasswordAuthenticationMethod passwordMethod = new PasswordAuthenticationMethod(userName, password);
                account.Attach(userName, passwordMethod);
                methods.Add(passwordMethod);

                KeyboardInteractiveAuthenticationMethod interactive = new KeyboardInteractiveAuthenticationMethod(userName);
                interactive.AuthenticationPrompt += delegate(object sender, Renci.SshNet.Common.AuthenticationPromptEventArgs e)
                {
                    // Every prompt gets the same password as its answer, whatever the server asks.
                    foreach (Renci.SshNet.Common.AuthenticationPrompt prompt in e.Prompts)
                        prompt.Response = password;
                };
                methods.Add(interactive);
            }
            return methods.ToArray();
        }
    }
}
