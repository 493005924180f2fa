<%@ Application Inherits="QuameVex.Global" %>
