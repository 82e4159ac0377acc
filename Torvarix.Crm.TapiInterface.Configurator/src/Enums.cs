namespace Torvarix.Crm.TapiInterface.Configurator
{
    /// <summary>Where the CRM runs (Tools.GetDeploymentType).</summary>
    public enum DeploymentType
    {
        Online,
        OnPremise
    }

    /// <summary>Solution component types (the option set componenttype), the values the code uses.</summary>
    public enum componenttype
    {
        Entity = 1,
        WebResource = 61
    }
}
