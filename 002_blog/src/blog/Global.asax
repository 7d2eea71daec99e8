<%@ Application Language="C#" Inherits="Math.Global" %>
