<%@ WebService Language="C#" CodeBehind="~/App_Code/OpenAPIV1.cs" Class="cmall_api.OpenAPIV1" %>
