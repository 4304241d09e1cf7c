<%@ Application Language="C#" Inherits="JalriNia.JALVORORequestListener.Global" %>
