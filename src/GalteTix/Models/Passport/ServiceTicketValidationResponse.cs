using RestSharp.Deserializers;

namespace GalteTix.Models.Passport
{
    /// <summary>
    /// CAS answer of serviceValidate (cas:serviceResponse).
    /// </summary>
    public class ServiceTicketValidationResponse
    {
        [DeserializeAs(Name = "authenticationSuccess")]
        public AuthenticationSuccess AuthenticationSuccess { get; set; }

        [DeserializeAs(Name = "authenticationFailure")]
        public AuthenticationFailure AuthenticationFailure { get; set; }
    }

    public class AuthenticationSuccess
    {
        [DeserializeAs(Name = "user")]
        public string User { get; set; }
    }

    public class AuthenticationFailure
    {
        [DeserializeAs(Name = "code", Attribute = true)]
        public string Code { get; set; }

        [DeserializeAs(Content = true)]
        public string Message { get; set; }
    }
}
