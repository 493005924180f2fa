<%@ WebService Class="QuameVex.Main" %>
