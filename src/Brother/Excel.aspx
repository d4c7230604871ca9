<%@ Page Language="C#" Inherits="LorvoFen.DLExcel" %>
