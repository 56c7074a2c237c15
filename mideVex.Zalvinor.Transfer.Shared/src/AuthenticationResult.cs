/*
 * Pairs a set of credentials with the tenant permissions that go with them; both are set at
 * construction and are read-only from outside the class.
 */
using System.Security.Authentication.ExtendedProtection;

namespace mideVex.Zalvinor.Transfer.Shared
{
    public class AuthenticationResult
    {
        public AuthenticationResult(Authentication authentication, TenantPermissions tenantPermissions)
        {
            this.Authentication = authentication;
            this.TenantPermissions = tenantPermissions;
        }

        public Authentication Authentication { get; private set; }
        public TenantPermissions TenantPermissions { get; private set; }
    }
}
