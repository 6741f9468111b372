<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WebhardDown.aspx.cs" Inherits="Service.WebhardDown" %>
