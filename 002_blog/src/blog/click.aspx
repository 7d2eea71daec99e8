<%@ Page Language="C#" AutoEventWireup="true" Inherits="blog.click" %>
