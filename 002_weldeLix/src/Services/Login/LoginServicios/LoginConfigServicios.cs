/*
 * Login flavour for a named product. It sends a LoginServiciosSendPackage body with snake_case
 * keys, deserializes the reply into DO_UserAuthServicios, and its saved record also keeps the app
 * version and environment current at login time. It doesn't override CheckUserValidity, so the
 * constructor's validity delegate receives the reply unchanged.
 */
using System;
using weldeLix.Models.DOs;
using weldeLix.Services.AppVersion;
using weldeLix.Services.WebRequests;
using weldeLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace weldeLix.Services.Login.LoginServicios
{
    public class LoginConfigServicios : LoginConfig<DO_UserAuthServicios,SavedLoginServicios>
    {
        private readonly string _productName;
        public LoginConfigServicios(LoginCheckValidity loginCheckValidity, LoginOK loginOK, LoginError loginError,string productName) : base(loginCheckValidity, loginOK,loginError)
        {
            // Sent as product_name in every login body.
            _productName = productName;
        }

        public override SavedLoginServicios GetDataToSave(DO_UserAuthServicios loginData)
        {
            // Uses the user and pass stored by GetLoginJson; the timestamp feeds the expiry check
            // in CheckLogin.
            var savedLogin = new SavedLoginServicios(user, pass, DateTime.Now)
            {
                AppVersion = AppVersionManager.Instance.AppVersion,
                Environment = RequestManager.Instance.GetEnvironment(),
                UserAuthServicios = loginData
            };
            
            return savedLogin;
        }

        public override string GetJsonToSend(string user, string pass)
        {
            var loginSendPackage = new LoginServiciosSendPackage()
            {
                UserCode = user,
                UserPassword = pass,
                ProductName = _productName,
                ProductVersion = AppVersionManager.Instance.AppVersion,
                ProductEnviroment = RequestManager.Instance.GetEnvironment()
            };
            
            // Null fields, such as a product name passed as null, are dropped from the body.
            return JsonConvert.SerializeObject(loginSendPackage,Formatting.None,new JsonSerializerSettings
            {
                ContractResolver = new LowercaseContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            });
        }
    }

    /// <summary>
    /// JsonProperty gives each key its snake_case name in the serialized body.
    /// </summary>
    public class LoginServiciosSendPackage
    {
        [JsonProperty("user_code")]
        public string UserCode { get; set; }

        [JsonProperty("user_password")]
        public string UserPassword { get; set; }

        [JsonProperty("product_name")]
        public string ProductName { get; set; }

        [JsonProperty("product_version")]
        public string ProductVersion { get; set; }

        [JsonProperty("product_enviroment")]
        public string ProductEnviroment { get; set; }
    }

    /// <summary>
    /// Record written to LoginFile after a successful login and read back as U by CheckLogin and
    /// GetLastLogin.
    /// </summary>
    public class SavedLoginServicios : SavedLogin
    {
        public SavedLoginServicios(string user, string pass, DateTime date) : base(user, pass, date)
        {
        }

        public string AppVersion { get; set; }
        public string Environment { get; set; }
        
        public DO_UserAuthServicios UserAuthServicios { get; set; }
    }
}
