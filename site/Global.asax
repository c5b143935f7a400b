<%@ Application Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<script runat="server">
    // SharePoint's part and no more: the stand-in farm, then the receivers as install and activation call them.
    void Application_Start(object sender, EventArgs e)
    {
        SPFarm.Local.AddServer(Environment.MachineName);
        SPFarm.Local.AddAdministrationWebApplication("http://127.0.0.1:8091/");
        SPWebApplication content = SPFarm.Local.AddWebApplication("http://127.0.0.1:8090/");
        var registration = new SPFeatureDefinition(Server.MapPath("~/Features/Prirador"));
        new Prirador.EventHandlers.Features.PriradorFeatureRegReceiver().FeatureInstalled(new SPFeatureReceiverProperties(registration, null));
        new SolleLia.Features.SolleLiaFarm.SolleLiaFarmEventReceiver().FeatureActivated(
            new SPFeatureReceiverProperties(null, new SPFeature(Guid.NewGuid(), SPFarm.Local)));
        new SolleLia.Features.SolleLiaSiteCollection.SolleLiaSiteCollectionEventReceiver().FeatureActivated(
            new SPFeatureReceiverProperties(null, content.Features.Add(new Guid("b7f72322-9730-4986-a75b-f46fc6b33bb5"), true)));
    }
</script>
