namespace BelsaRix.Maintain.Website
{
    /// <summary>
    /// Protocol of a site binding. The names are the IIS binding protocols (lower case, as
    /// Enum.TryParse reads them from the form) and the values their default ports, which the
    /// domain settings use as the binding port.
    /// </summary>
    public enum Protocol
    {
        http = 80,
        https = 443
    }
}
