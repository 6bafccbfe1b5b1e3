using System;

namespace PriteTor
{
    // 本机服务返回的非 2xx 应答：Status 为 HTTP 状态码，Code 为 error 字段，Message 为 message 字段
    public class ApiException : Exception
    {
        public int Status { get; private set; }
        public string Code { get; private set; }

        public ApiException(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }
}
