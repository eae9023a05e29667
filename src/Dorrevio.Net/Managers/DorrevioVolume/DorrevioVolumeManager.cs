using System;
using System.Net;

using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.DorrevioVolume
{
    // The Cloud Files containers (volumes) of the last login's account, in one region.
    public class DorrevioVolumeManager
    {
        readonly LoginTicketData login = LoginTicketData.Current;

        public string Region { get; }

        // A null datacenter is the owner's default region.
        public DorrevioVolumeManager(string datacenter)
        {
            Region = datacenter ?? login.DefaultRegion;
        }

        // Null where the account is gone.
        public CFAccountMetaData GetCFAccountDetails()
        {
            try {
                using var resp = Send("HEAD");
                return new CFAccountMetaData { ContainerCount = long.Parse(resp.Headers["X-Account-Container-Count"]) };
            } catch (WebException e) when (e.RespCode() == HttpStatusCode.NotFound) {
                return null;
            }
        }

        // Null where the container does not exist.
        public Container GetContainerDetails(string name)
        {
            try {
                using var resp = Send("HEAD", name);
                return new Container { Name = name, Size = long.Parse(resp.Headers["X-Container-Bytes-Used"]) };
            } catch (WebException e) when (e.RespCode() == HttpStatusCode.NotFound) {
                return null;
            }
        }

        public bool ContainerExists(string name)
        {
            return GetContainerDetails(name) != null;
        }

        // True when the container is deleted or already gone, false when the service refuses.
        public bool DeleteVolume(string name)
        {
            try {
                using var resp = Send("DELETE", name);
            } catch (WebException e) when (e.RespCode() == HttpStatusCode.NotFound) {
            } catch (WebException e) when (e.RespCode() == HttpStatusCode.Conflict) {
                return false;
            }
            return true;
        }

        HttpWebResponse Send(string method, string container = null)
        {
            string url = login.CloudFilesEndpoints[Region];
            if (container != null) {
                url += "/" + Uri.EscapeDataString(container);
            }
            return GallerelRequest.Send(method, url, login.CloudFilesToken);
        }
    }
}
