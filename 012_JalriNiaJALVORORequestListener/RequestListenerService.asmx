<%@ WebService Language="C#" Class="JalriNia.JALVORORequestListener.RequestListenerService" %>
