/*
 * Checks the server-to-client sync of the mount list through CfgPackage. On connecting, the client
 * replaces its own mounts with the server's packed list and records its own names in removeMounts.
 * On shutdown it gets its own list, prefabs and stamina back and clears CfgPackage.zpack. The
 * second test hand-builds a gzip and BinaryFormatter payload naming Hashtable and checks that
 * Unpack throws and leaves Setup.customMounts untouched.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using MountUp;
using UnityEngine;
using Xunit;

[Collection("World")]
public class SyncTests
{
    [Fact]
    public void ClientTakesServersMountListAndGetsItsOwnBackOnLogout()
    {
        Dictionary<string, Mount> own = Setup.customMounts;
        List<string> ownNames = own.Keys.ToList();
        Setup.customMounts = new() { ["Deer"] = new Mount { PrefabName = "Deer", mountPath = "CG/Pelvis", stamina = 200f, saddleTier = 2 } };
        // Pack reads the current customMounts, so the server's one-entry list is swapped in only
        // for this call, and the client's own list is put back right after.
        new CfgPackage().Pack();
        Setup.customMounts = own;
        ZNet client = ZNet.instance;
        client.m_isServer = false;
        ZNet server = new GameObject("server").AddComponent<ZNet>();
        // ZNet.instance is set back to the client, so connecting and spawning below run on the
        // client side.
        ZNet.instance = client;

        ZNet.Connect(server, client);
        Assert.Equal(new[] { "Deer" }, Setup.customMounts.Keys);
        Assert.Equal(ownNames, Setup.removeMounts.Keys);
        // Wolf is not in the server's list, so its prefab loses Mountable while connected.
        Assert.Null(ZNetScene.instance.GetPrefab("Wolf").GetComponent<Mountable>());
        Assert.Equal(200f, World.Saddle(World.Spawn("Deer")).GetMaxStamina());

        ZNetScene.instance.Shutdown();
        // m_isServer is set back only after Shutdown has restored the client's own mounts.
        client.m_isServer = true;
        Assert.Equal(ownNames, Setup.customMounts.Keys);
        Assert.Null(CfgPackage.zpack);
        Assert.Equal("Wolf", ZNetScene.instance.GetPrefab("Wolf").GetComponent<Mountable>().Type);
        Assert.Equal(80f, World.Saddle(World.Spawn("Deer")).GetMaxStamina());
    }

    [Fact]
    public void PackageNamingATypeFromOutsideTheModIsRefused()
    {
        MemoryStream ms = new();
        // A Hashtable is not a type from the mod, so this payload must be refused.
        using (GZipStream gzip = new(ms, CompressionLevel.Optimal))
            new BinaryFormatter().Serialize(gzip, new Hashtable { ["Deer"] = 1 });
        ZPackage package = new();
        package.Write(ms.ToArray());
        Dictionary<string, Mount> own = Setup.customMounts;

        Assert.Throws<SerializationException>(() => CfgPackage.Unpack(new ZPackage(package.GetArray())));
        // The throw happens before anything is applied: the same dictionary object is still in
        // place.
        Assert.Same(own, Setup.customMounts);
        Assert.True(own.ContainsKey("Deer"));
    }
}
