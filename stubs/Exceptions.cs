// Stand-in for Intel.Manageability.Exceptions: what the in-memory firmware (Manageability.cs) throws.
using System;

namespace Intel.Manageability.Exceptions
{
    public class ManageabilityException : Exception
    {
        public ManageabilityException(string message)
            : base(message)
        {
        }
    }

    public class ManageabilityIllegalInputException : ManageabilityException
    {
        public ManageabilityIllegalInputException(string message)
            : base(message)
        {
        }
    }

    public class ManageabilityFeatureNotSupportedException : ManageabilityException
    {
        public ManageabilityFeatureNotSupportedException(string message)
            : base(message)
        {
        }
    }

    public enum NetworkAdminFailures
    {
        Unknown,
        AlreadyDisabled,
        ChecksumMismatch
    }

    public class NetworkAdminManageabilityException : ManageabilityException
    {
        public NetworkAdminManageabilityException(NetworkAdminFailures failure, string message)
            : base(message)
        {
            this.Failure = failure;
        }

        public NetworkAdminFailures Failure { get; private set; }
    }
}
