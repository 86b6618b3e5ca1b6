// Stand-in of the game Valheim and its dedicated server: the main menu (FejdStartup), the client's
// connection (ZNet, ZRpc) and an in-memory server that checks the password. No network.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    // The server picked on the join screen.
    public class ServerData { public string m_name; }

    public static FejdStartup instance;
    InputField m_serverPassword;
    ServerData m_joinServer;

    void Awake() { instance = this; }

    // Stand-in only: builds the main menu scene, with ZNet beside it.
    public static void CreateMenu()
    {
        var gui = new GameObject("GUI", typeof(RectTransform));
        gui.AddComponent<Canvas>();
        Menu.AddText(gui, "Title", "Valheim");
        var start = gui.AddComponent<FejdStartup>();
        Menu.AddInput(Menu.Child(gui, "JoinPanel"), "FilterField", false);
        start.m_serverPassword = Menu.AddInput(Menu.Child(gui, "StartGamePanel"), "ServerPassword", true);
        new GameObject("ZNet").AddComponent<ZNet>();
    }

    // Stand-in only: picks a server on the join screen and joins it; the server at that
    // address asks for serverPassword (none: no password is asked).
    public void JoinServer(string name, string address, string serverPassword = null)
    {
        m_joinServer = new ServerData { m_name = name };
        Debug.Log("Joining server '" + name + "' at " + address);
        ZNet.instance.Connect(new ZRpc(new ZSocket(address, serverPassword ?? "")));
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorPassword }

    public static ZNet instance;
    static ConnectionStatus m_connectionStatus;
    Transform m_passwordDialog;
    InputField m_passwordInput;
    ZRpc m_serverRpc;

    public static ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }

    void Awake()
    {
        instance = this;
        var dialog = Menu.Child(FejdStartup.instance.gameObject, "PasswordDialog");
        Menu.AddText(dialog, "Label", "Password");
        m_passwordInput = Menu.AddInput(dialog, "PasswordInput", true);
        Menu.Child(dialog, "OK").AddComponent<Button>().onClick.AddListener(OnPasswordEntered);
        dialog.SetActive(false);
        m_passwordDialog = dialog.transform;
    }

    internal void Connect(ZRpc rpc)
    {
        m_serverRpc = rpc;
        SetStatus(ConnectionStatus.Connecting);
        RPC_ClientHandshake(rpc, rpc.GetSocket().ServerPassword.Length > 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_ClientHandshake(ZRpc rpc, bool needPassword)
    {
        if (!needPassword) { SendPeerInfo(rpc); return; }
        m_passwordInput.text = "";
        m_passwordDialog.gameObject.SetActive(true);
    }

    void OnPasswordEntered()
    {
        m_passwordDialog.gameObject.SetActive(false);
        SendPeerInfo(m_serverRpc, m_passwordInput.text);
    }

    // The server's side: a wrong password is answered with an error.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SendPeerInfo(ZRpc rpc, string password = "")
    {
        if (password == rpc.GetSocket().ServerPassword) SetStatus(ConnectionStatus.Connected);
        else RPC_Error(rpc, (int)ConnectionStatus.ErrorPassword);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Error(ZRpc rpc, int error) { SetStatus((ConnectionStatus)error); }

    void SetStatus(ConnectionStatus status)
    {
        m_connectionStatus = status;
        Debug.Log("Connection status: " + status);
    }
}

public class ZRpc
{
    readonly ZSocket m_socket;
    public ZRpc(ZSocket socket) { m_socket = socket; }
    public ZSocket GetSocket() { return m_socket; }
}

// The connection to the in-memory server at an address, which holds that server's password.
public class ZSocket
{
    readonly string m_endpoint;
    internal readonly string ServerPassword;
    public ZSocket(string endpoint, string serverPassword) { m_endpoint = endpoint; ServerPassword = serverPassword; }
    public string GetEndPointString() { return m_endpoint; }
}

// uGUI objects of the stand-in scene.
static class Menu
{
    internal static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    internal static void AddText(GameObject parent, string name, string text)
    {
        var t = Child(parent, name).AddComponent<Text>();
        t.text = text;
        t.font = new Font();
    }

    internal static InputField AddInput(GameObject parent, string name, bool password)
    {
        var input = Child(parent, name).AddComponent<InputField>();
        if (password) input.contentType = InputField.ContentType.Password;
        return input;
    }
}
