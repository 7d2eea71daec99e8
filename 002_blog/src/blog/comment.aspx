<%@ Page Language="C#" AutoEventWireup="true" Inherits="blog.comment" %>
