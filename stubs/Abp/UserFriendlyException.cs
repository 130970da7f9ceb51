// Stand-in for ABP's UserFriendlyException as this product's callers call it: the real one (Volo.Abp.Core) names its
// inner-exception parameter innerException, the callers name it exception. Found first from the Jalrinix namespaces.
using Microsoft.Extensions.Logging;

namespace Jalrinix
{
    public class UserFriendlyException : Volo.Abp.UserFriendlyException
    {
        public UserFriendlyException(string message, string? code = null, string? details = null, Exception? exception = null,
            LogLevel logLevel = LogLevel.Warning) : base(message, code, details, exception, logLevel) { }
    }
}
