/*
 * Generic reply envelopes: a state followed by up to three data payloads, or a state and an image
 * url. The values are public fields set once through the constructor. The tests read them back by
 * the names state, data, data2, data3 and url, so renaming a field changes the reply the
 * mini-program receives.
 */
namespace CFBLL.Page
{
    /// <summary>
    /// 接口返回结果: 先是 state, 然后是数据
    /// </summary>
    public class ResultInfo<T1>
    {
        public T1 state;
        public ResultInfo(T1 state) { this.state = state; }
    }

    public class ResultInfo<T1, T2>
    {
        public T1 state;
        public T2 data;
        public ResultInfo(T1 state, T2 data) { this.state = state; this.data = data; }
    }

    public class ResultInfo<T1, T2, T3>
    {
        public T1 state;
        public T2 data;
        public T3 data2;
        public ResultInfo(T1 state, T2 data, T3 data2) { this.state = state; this.data = data; this.data2 = data2; }
    }

    public class ResultInfo<T1, T2, T3, T4>
    {
        public T1 state;
        public T2 data;
        public T3 data2;
        public T4 data3;
        public ResultInfo(T1 state, T2 data, T3 data2, T4 data3) { this.state = state; this.data = data; this.data2 = data2; this.data3 = data3; }
    }

    /// <summary>
    /// 图片地址结果
    /// </summary>
    public class ImageResultInfo<T1, T2>
    {
        public T1 state;
        public T2 url;
        public ImageResultInfo(T1 state, T2 url) { this.state = state; this.url = url; }
    }
}
