<%@ WebService Language="C#" Class="LorvoFen.LorvoFen" %>
