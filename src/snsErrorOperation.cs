namespace edcPlugins
{
    /// <summary>
    /// The codes that a plug-in reports to the host; the host's Read returns EDC_SNS_ERROR_SUCCESS on success.
    /// </summary>
    public enum snsErrorOperation
    {
        EDC_SNS_ERROR_SUCCESS = 0,
        EDC_SNS_ERROR_UPLOAD,
        EDC_SNS_ERROR_SERVICE_DOWN,
        EDC_SNS_ERROR_AUTHENTICATION,
        EDC_SNS_ERROR_FORBIDDEN
    }
}
