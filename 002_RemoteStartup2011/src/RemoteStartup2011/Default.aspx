<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="RemoteStartup2011.Default" %>

<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
    <title>Remote Startup</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="Scriptmanager1" runat="server">
            <Services>
                <asp:ServiceReference Path="~/RemoteStartup.svc" />
            </Services>
        </asp:ScriptManager>
        <asp:ScriptManagerProxy ID="ScriptManagerProxy1" runat="server" />
        <div>
            Host name: <input type="text" id="hostName" />
            <input type="button" id="bootButton" value="Boot PC" onclick="bootPC()" />
            <span id="result"></span>
        </div>
    </form>
    <script type="text/javascript">
        // Posts the host name to BootPC in the form this host reads, {"d":"name"}, and shows the
        // code that comes back.
        function bootPC() {
            var xhr = new XMLHttpRequest();
            xhr.open("POST", "RemoteStartup.svc/BootPC");
            xhr.setRequestHeader("Content-Type", "application/json; charset=utf-8");
            xhr.onload = function () {
                document.getElementById("result").textContent = JSON.parse(xhr.responseText).d;
            };
            xhr.send(JSON.stringify({ d: document.getElementById("hostName").value }));
        }
    </script>
</body>
</html>
