<%@ Page Language="C#" AutoEventWireup="true" Inherits="ServiceDesk.Api.uploadpic" %>
