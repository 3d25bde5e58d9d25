using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.SecurityHelper;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Runs the checks in a fixed order, and the first failure decides the status code.
    /// JsonWebTokenManager relies on which code is returned, because the code selects between a
    /// certificate exchange and a token refetch.
    /// </summary>
    public class JwtValidator : IJwtValidator, IJwtFormatValidator
    {
        // ILogger object
        private readonly ILogger _logger = LogManager.GetLogger(typeof(JwtValidator));

        //Readonly Certificate utility instance
        private readonly ICertificateUtility _certificateUtility;

        //Readonly Certificate parser instance
        private readonly ICertificateParser _certificateParser;

        /// <summary>
        /// Initializes the JWT Validator
        /// </summary>
        /// <param name="certificateUtility"></param>
        public JwtValidator(ICertificateUtility certificateUtility, ICertificateParser certificateParser)
        {
            _certificateUtility = certificateUtility;
            _certificateParser = certificateParser;
        }

        /// <summary>
        /// Validates the JSON Web Token.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public bool IsValid(JwtValidationDto input)
        {
            // Only this overload guards against null. GetStatus dereferences the DTO directly.
            if (input is null)
            {
                return false;
            }
            return IsValid(input, out JwtValidationStatusCode _);
        }

        /// <summary>
        /// JWT Validation
        /// </summary>
        /// <param name="validationDto">JsonWebToken validation dto</param>
        /// <param name="statusCode">Status code out param</param>
        /// <returns></returns>
        public bool IsValid(JwtValidationDto validationDto, out JwtValidationStatusCode statusCode)
        {
            statusCode = GetStatus(validationDto);
            return JwtValidationStatusCode.Success == statusCode;
        }

        /// <summary>
        /// Check if the JWT is expired or not
        /// </summary>
        /// <param name="jsonWebToken">Json Web Token</param>
        /// <param name="currentTimeUtc">Datetime value</param>
        /// <returns>False if expired otherwise true</returns>
        public bool IsNotExpired(string jsonWebToken, DateTime currentTimeUtc)
        {
            try
            {
                //Read the JWT payload and get the 'exp' element value.
                var readToken = new JwtSecurityTokenHandler().ReadJwtToken(jsonWebToken);

                //Get the expiry date, JWT not valid after this date.
                var jwtExpiry = readToken.ValidTo;
                // ValidTo is DateTime.MinValue when the token has no exp claim, so a token without
                // an expiry is treated as expired.
                if (jwtExpiry == DateTime.MinValue)
                {
                    _logger.Error("Could not get expiry claim from JWT");
                    return false;
                }

                //If JWT expired, return failed
                if (jwtExpiry.Add(TimeSpan.FromMinutes(-2)) < currentTimeUtc)
                {
                    _logger.Info($"JWT expired on: {jwtExpiry} | NTP: {currentTimeUtc}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Exception at IsJwtNotExpired : " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Validate JWT Payload records
        /// </summary>
        /// <param name="jsonWebToken">The complete JWT string</param>
        /// <param name="subject">subject is the serial number to be validated in the JWT payload.</param>
        /// <param name="tenantId">registration id</param>
        /// <param name="certificateAttributes"></param>
        /// <returns>True or False</returns>
        public bool IsPayloadValid(string jsonWebToken, string subject, string tenantId, CertificateAttributes certificateAttributes)
        {
            try
            {
                var handler = new JwtSecurityTokenHandler();

                //Ref: https://learn.microsoft.com/en-us/dotnet/api/microsoft.identitymodel.tokens.tokenvalidationparameters

                //Specify how the Json Web Token (JWT) should be validated
                var tokenValidationParams = new TokenValidationParameters()
                {
                    ValidAudience = JwtConstants.AudienceString,
                    ValidIssuer = JwtConstants.IssuerString,
                    IssuerSigningKey = new RsaSecurityKey(certificateAttributes.RSAPublicKey),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = true,
                    ValidateLifetime = false,
                };

                try
                {
                    //Validate the Json Web Token against the tokenValidationParams.
                    //If the issuer signing key is not trusted, then an exception will be thrown
                    ClaimsPrincipal claimsPrincipal = handler.ValidateToken(jsonWebToken, tokenValidationParams, out SecurityToken securityToken);

                    //Additional custom security checks follow

                    //Verify subject
                    if (ValidateJwtSubject(securityToken, subject) && ValidateJwtTenant(tenantId, claimsPrincipal))
                    {
                        return true;
                    }
                }
                catch (SecurityTokenValidationException ex)
                {
                    _logger.Error("JWT Payload validation failed. SecurityTokenValidationException got at : " + ex.Message);
                    // The exception is rethrown only so that the outer catch turns it into false.
                    // This method never throws.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error("JWT Payload validation failed. Exception got at : " + ex.Message);
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An exception occurred at VerifyJWTPayload : " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Check whether the signed JWT can be read.
        /// </summary>
        /// <param name="jsonWebToken">JsonWebToken</param>
        /// <returns>True or False</returns>
        public bool IsReadable(string jsonWebToken)
        {
            if (string.IsNullOrEmpty(jsonWebToken))
            {
                _logger.Error("JWT string is null/empty.");
                return false;
            }

            //Check if the format is valid
            var tokenHandler = new JwtSecurityTokenHandler();
            if (!tokenHandler.CanReadToken(jsonWebToken))
            {
                _logger.Error("Not able to read JWT as the token is not in JSON compact serialization format");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check whether the signature is valid
        /// </summary>
        /// <param name="jsonWebToken">JsonWebToken</param>
        /// <param name="certificateAttributes">Certificate Attributes</param>
        /// <returns>True or False</returns>
        public bool IsSignatureValid(string jsonWebToken, CertificateAttributes certificateAttributes)
        {
            try
            {
                //Get exponent
                var exponent = _certificateUtility.GetExponent(certificateAttributes.RSAKeyValueXMLString);

                //Get Modulus
                var modulus = _certificateUtility.GetModulus(certificateAttributes.RSAKeyValueXMLString);

                //Verify the signature
                var jwtSplitArray = jsonWebToken.Split('.');
                // A compact JWT has header.payload.signature. Any parts after the third are
                // ignored.
                if (jwtSplitArray.Length < 3)
                {
                    _logger.Error("Invalid JWT token with less than 3 parts.");
                    return false;
                }

                //Create an RSACryptoProvider to verify the signature
                using var rsa = new RSACryptoServiceProvider();

                //Create the RSA Parameters from exponent and modulus.
                RSAParameters rsaParams = new()
                {
                    Modulus = _certificateParser.GetByteArrayFromBase64String(modulus),
                    Exponent = _certificateParser.GetByteArrayFromBase64String(exponent)
                };

                //Import the parameters.
                rsa.ImportParameters(rsaParams);

                //Hash the data using SHA256
                var sha256Data = SHA256.HashData(Encoding.UTF8.GetBytes($"{jwtSplitArray[0]}.{jwtSplitArray[1]}"));

                //Verify the signature & return result
                var rsaFormatter = new RSAPKCS1SignatureDeformatter(rsa);
                rsaFormatter.SetHashAlgorithm(JwtConstants.SecureHashAlgorithm);
                // The third segment is decoded through the certificate parser, so it must accept
                // the base64url form that JWT signatures use.
                if (rsaFormatter.VerifySignature(sha256Data, _certificateParser.GetByteArrayFromBase64String(jwtSplitArray[2])))
                {
                    _logger.Info("JWT signature verification passed");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception at IsSignatureValid : " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Check whether the thumbprint is valid
        /// </summary>
        /// <param name="jsonWebToken">JsonWebToken</param>
        /// <param name="certificateAttributes">Certificate Attributes</param>
        /// <returns>True or False</returns>
        public bool IsThumbprintValid(string jsonWebToken, CertificateAttributes certificateAttributes)
        {
            try
            {
                // Check if the thumbprint is correct
                var certificateThumbprintHex = _certificateParser.GetCertificateSha256Thumbprint(certificateAttributes.RawData);

                //Get the thumbprint from the JWT
                var tokenThumbprint = _certificateParser.GetJwtThumbprint(jsonWebToken, JwtConstants.JwtThumbprintHeaderKeyString);

                if (certificateThumbprintHex.Equals(tokenThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception at IsThumbprintValid : " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Gets the status of validation.
        /// </summary>
        /// <param name="jwtValidationDto">JWT Validation Dto.</param>
        /// <returns>JwtValidationStatusCode.</returns>
        public JwtValidationStatusCode GetStatus(JwtValidationDto jwtValidationDto)
        {
            //Check if the certificate is not null
            if (jwtValidationDto.CertificateAttributes == null)
            {
                _logger.Error("Certificate Attributes is NULL. | JwtValidationStatusCode.CertificateNotFound");
                return JwtValidationStatusCode.CertificateNotFound;
            }

            //Check if the JWT can be read
            if (!IsReadable(jwtValidationDto.JsonWebToken))
            {
                _logger.Error("Either the JWT string is NULL/Empty or it is not in proper format. | JwtValidationStatusCode.InvalidJwt");
                return JwtValidationStatusCode.InvalidJwt;
            }

            //First check if the thumprint is valid
            if (!IsThumbprintValid(jwtValidationDto.JsonWebToken, jwtValidationDto.CertificateAttributes))
            {
                _logger.Error("Thumbprint mismatch detected. | JwtValidationStatusCode.ThumbprintMismatch.");
                return JwtValidationStatusCode.ThumbprintMismatch;
            }

            //Second, check if the signature is ok.
            if (!IsSignatureValid(jwtValidationDto.JsonWebToken, jwtValidationDto.CertificateAttributes))
            {
                _logger.Error("Issues detected while verifying JWT signature. | JwtValidationStatusCode.InvalidJwt");
                return JwtValidationStatusCode.InvalidJwt;
            }

            //Third check if the JWT is not expired
            if (!IsNotExpired(jwtValidationDto.JsonWebToken, jwtValidationDto.Time))
            {
                _logger.Error("JWT token has expired. | JwtValidationStatusCode.TokenExpired");
                return JwtValidationStatusCode.TokenExpired;
            }

            //Finally, check if the JWT payload is Ok
            if (!IsPayloadValid(jwtValidationDto.JsonWebToken, jwtValidationDto.Subject, jwtValidationDto.TenantId, jwtValidationDto.CertificateAttributes))
            {
                _logger.Error("JWT payload validation failed. | JwtValidationStatusCode.InvalidJwt");
                return JwtValidationStatusCode.InvalidJwt;
            }

            _logger.Info("JWT is valid | JwtValidationStatusCode.Success");
            return JwtValidationStatusCode.Success;
        }

        /// <summary>
        /// Validates the subject from jwt security token
        /// </summary>
        /// <param name="securityToken">Security token retrieved</param>
        /// <param name="serviceTag">Service Tag</param>
        /// <returns>true/false indicating whether JWT token has valid Subject or not</returns>
        private static bool ValidateJwtSubject(SecurityToken securityToken, string serviceTag)
        {
            if (securityToken == null || string.IsNullOrWhiteSpace(serviceTag))
            {
                return false;
            }

            if (securityToken is not JwtSecurityToken jwtSecurityToken)
            {
                return false;
            }

            // The subject comparison is case-insensitive. A null or blank service tag is always
            // rejected.
            if (!string.Equals(serviceTag, jwtSecurityToken.Subject, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the tenant from jwt security token
        /// </summary>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="claimsPrincipal">Claims principal</param>
        /// <returns>true/false indicating whether JWT token has valid Tenant or not</returns>
        private static bool ValidateJwtTenant(string tenantId, ClaimsPrincipal claimsPrincipal)
        {
            if (claimsPrincipal == null || string.IsNullOrWhiteSpace(tenantId))
            {
                return false;
            }

            // Only the first "tenant" claim is compared.
            var tenant = claimsPrincipal.FindFirst(JwtConstants.TenantString);
            if (tenant == null)
            {
                return false;
            }

            if (!string.Equals(tenant.Value, tenantId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
    }
}
