/*
 * Holds two shapes of an authenticated user. DO_UserAuth keeps user codes, language, password
 * expiry and credentials plus a list of modules with roles, and it inherits cloning from DO.
 * DO_UserAuthServicios mirrors a JSON user record through Json.NET name mappings and carries its
 * own profile list.
 */
using System.Collections.Generic;

namespace weldeLix.Models.DOs
{
    public class DO_UserAuth : DO
    {
        public string CodOperarioMaximo { get; set; }
        public string CodDirectorioActivo { get; set; }
        public string CodOperarioPrisma { get; set; }
        /// <summary>
        /// Kept as a string, so no date parsing or format check happens here.
        /// </summary>
        public string FechaExpiracionPass { get; set; }
        public string Lng { get; set; }
        /// <summary>
        /// Deep_Clone gives a copy its own Modulos list, but the Modulo items are shared with the
        /// original.
        /// </summary>
        public List<Modulo> Modulos { get; set; }
        public string NombreUsuario { get; set; }
        public string Password { get; set; }
    
        public class Modulo
        {
            public string CodigoModulo { get; set; }
            public string CodigoRol { get; set; }
            public string NombreModulo { get; set; }
            public string NombreRol { get; set; }
        }
    }
    
    
    /// <summary>
    /// Not derived from DO, so it has neither Clone nor Deep_Clone.
    /// </summary>
    public class DO_UserAuthServicios
    {
        /// <summary>
        /// Each JsonProperty names the snake_case JSON key that Json.NET reads and writes for the
        /// property, here user_uid for UserUid.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("user_uid")]
        public string UserUid { get; set; }

        [Newtonsoft.Json.JsonProperty("user_name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("user_surname")]
        public string Surname { get; set; }

        [Newtonsoft.Json.JsonProperty("user_email")]
        public string Email { get; set; }

        [Newtonsoft.Json.JsonProperty("user_description")]
        public string Description { get; set; }

        [Newtonsoft.Json.JsonProperty("user_code")]
        public string Code { get; set; }

        [Newtonsoft.Json.JsonProperty("organization_uid")]
        public string OrganizationUid { get; set; }

        [Newtonsoft.Json.JsonProperty("profiles_data")]
        public List<Modulo> ProfilesData { get; set; }

        [Newtonsoft.Json.JsonProperty("organization_name")]
        public string OrganizationName { get; set; }

        [Newtonsoft.Json.JsonProperty("organization_description")]
        public string OrganizationDescription { get; set; }

        [Newtonsoft.Json.JsonProperty("organization_code")]
        public string OrganizationCode { get; set; }

        /// <summary>
        /// Without an attribute, Json.NET maps this property to a key named after the property
        /// itself.
        /// </summary>
        public string Ottoken { get; set; }

        /// <summary>
        /// A separate type from DO_UserAuth.Modulo with no shared members, so the two lists cannot
        /// be assigned to each other.
        /// </summary>
        public class Modulo
        {
            [Newtonsoft.Json.JsonProperty("module_profile_uid")]
            public string ProfileUid { get; set; }

            [Newtonsoft.Json.JsonProperty("profile_name")]
            public string ProfileName { get; set; }

            [Newtonsoft.Json.JsonProperty("profile_description")]
            public string ProfileDescription { get; set; }

            [Newtonsoft.Json.JsonProperty("module_profile_code")]
            public string ProfileCode { get; set; }

            [Newtonsoft.Json.JsonProperty("module_uid")]
            public string ModuleUid { get; set; }
        }
    }
}
