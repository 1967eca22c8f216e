using System;
using System.Threading.Tasks;
using weldeLix.Services.Login.Control;

namespace weldeLix.Services.Login
{
    /// <summary>
    /// Interface containing all data required to setup an external login
    /// </summary>
    /// <example>
    /// This is an example of how to use the interface, and what a concrete class should be like
    /// <code>
    /// public class LoginConfigRalsaren : ILoginConfig
    /// {
    ///     public Task CheckServerLoginResponse(string result)
    ///     {
    ///         var jsonRead = JsonConvert.DeserializeObject(result);
    ///         var child = ((Newtonsoft.Json.Linq.JContainer) jsonRead).First;
    ///         return Task.FromResult(child["returnCode"].ToString());
    ///     }
    /// }
    /// </code>
    /// In this case it would be called <c>LoginConfigRalsaren.cs</c>. The next step is to use it in the DependencyInject of choice with
    /// <code>
    /// return services
    ///        .AddSingleton&lt;ILoginManager, LoginManager>(config => new LoginManager(new LoginConfigRalsaren()));
    ///  </code>
    ///
    /// </example>
    public interface ILoginConfig
    {
        /// <summary>
        /// A delegate to check against a server the login validity.
        /// </summary>
        /// <remarks>
        /// The reason the result has to be provided explicitly is because XML, JSON or any other response don't always
        /// have a standarized way to report {uppon failure or success}, for this reason we put the parse into the implementation
        /// of each field of the interface.
        /// </remarks>
        /// <returns>A Task instance</returns>
        Task<(bool result, string type)> CheckServerLoginResponse(string result);
        /// <summary>
        /// A delegate called when there was an internet connection error, so it can be handled by the user
        /// </summary>
        /// <param name="inetIssues">The type of error</param>
        /// <param name="error">The message of the exception</param>
        void LoginExecutionError(LoginManager.LoginErrorType inetIssues, string error = null);
        /// <summary>
        /// A delegate called when the login was executed successfully. The difference between this
        /// and <see cref="LoginExecutionError"/> is that the second one is called upon connection issues/timeouts
        /// </summary>
        Task LoginExecutionOK();
        /// <summary>
        /// Returns the structure of the login request, usually it is built internally but because the login response doesn't have
        /// a standarized way to report <strong>both</strong> results, we have to provide an actual JSON string with two placeholders
        /// ({0} for the User and {1} for the Password) in the same way as <see cref="String.Format(string, object[])"/> does.
        /// </summary>
        /// <example>
        /// This is an example of a login JSON string that fits with Ralsaren's login system:
        /// <code>
        /// return "{'user': '{0}', 'password': '{1}'}"
        /// </code>
        /// </example>
        string GetLoginJson(string user, string password);
        /// <summary>
        /// If empty, it uses the default CheckLogin() method
        /// </summary>
        Task<(LoginManager.LoginCheckResult checkResult, SavedLogin saved)> CheckLogin(string user, string password, TimeSpan? savedLoginTimeValidity=null);
        /// <summary>
        /// If empty, it uses the default GetLastLogin() method
        /// </summary>
        Task<SavedLogin> GetLastLogin();
        /// <summary>
        /// If empty, it uses the default DeleteSavedLogin() method
        /// </summary>
        void DeleteSavedLogin();
        /// <summary>
        /// The assigned saved login instance in case the login is successfull and the SavedLogin needs to be updated
        /// </summary>
        SavedLogin UserLogged { get; set; }
        /// <summary>
        /// The path and filename of the file that is going to keep track of the login
        /// </summary>
        /// <example>login.data</example>
        string LoginFile { get; }
    }
}
