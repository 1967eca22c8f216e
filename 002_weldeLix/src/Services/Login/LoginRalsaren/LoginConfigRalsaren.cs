/*
 * Login flavour whose reply deserializes into DO_UserAuth, saved inside a SavedLoginRalsaren under
 * the default LoginFile.
 */
using System;
using System.Threading.Tasks;
using weldeLix.Models.DOs;
using weldeLix.Services.AppVersion;
using weldeLix.Services.WebRequests;
using weldeLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace weldeLix.Services.Login.LoginRalsaren
{
    public class LoginConfigRalsaren : LoginConfig<DO_UserAuth,SavedLoginRalsaren>
    {
        public LoginConfigRalsaren(LoginCheckValidity loginCheckValidity, LoginOK loginOK, LoginError loginError) : base(loginCheckValidity, loginOK, loginError)
        {
        }

        public override SavedLoginRalsaren GetDataToSave(DO_UserAuth loginData)
        {
            // user and pass are the values stored by GetLoginJson, and the current time becomes
            // the date that CheckLogin later measures against its validity window.
            var savedLogin = new SavedLoginRalsaren(user,pass,DateTime.Now);
            savedLogin.UserAuth = loginData;
            
            return savedLogin;
        }

        public override string GetJsonToSend(string user, string pass)
        {
            var loginSendPackage = new LoginSendPackage(user, pass, AppVersionManager.Instance.AppVersion, RequestManager.Instance.GetEnvironment());
            // Property names go through LowercaseContractResolver, and null values are left out of
            // the body.
            return JsonConvert.SerializeObject(loginSendPackage,Formatting.None,new JsonSerializerSettings
            {
                ContractResolver = new LowercaseContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        public override Task<(bool, string)> CheckUserValidity()
        {
            // Stamps the logged-in user onto the parsed reply before the validity delegate sees
            // it; an exception here, such as one from a null reply, is caught by
            // CheckServerLoginResponse.
            parsedServerResponse.CodDirectorioActivo = user;
            return base.CheckUserValidity();
        }
    }
    
    public class SavedLoginRalsaren : SavedLogin
    {
        public SavedLoginRalsaren(string user, string pass, DateTime date) : base(user, pass, date)
        {
        }
        
        public DO_UserAuth UserAuth { get; set; }
    }
}
