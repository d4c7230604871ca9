<%@ Page Language="C#" Inherits="LorvoFen.Downloader" %>
