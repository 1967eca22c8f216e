/*
 * Request body for the LoginConfigRalsaren login, holding the credentials plus app version and
 * environment; its JSON names come from that class's serializer settings.
 */
namespace weldeLix.Services.Login
{
    public class LoginSendPackage
    {
        public string User { get; set; }
        public string Pass { get; set; }
        public string Version { get; set; }
        public string Environment { get; set; }

        public LoginSendPackage(string user,string pass,string version,string environment)
        {
            User = user;
            Pass = pass;
            Version = version;
            Environment = environment;
        }
    }
}
