/*
 * A client-side remoting proxy: each public method casts the inherited transparent proxy field _tp
 * to Service and forwards its arguments and return value unchanged, so the work happens on
 * whatever object _tp represents. No method adds logic or state of its own.
 */
namespace PelneLia.Server {

[System.CLSCompliant(false)]
public class Service : System.Runtime.Remoting.Services.RemotingClientProxy
{
    public Service()
    {
    }

    /// <summary>
    /// Gives callers the underlying proxy object itself, not this wrapper.
    /// </summary>
    public virtual object RemotingReference
    {
        get { return(_tp); }
    }

    /// <summary>
    /// If _tp is null, this and every other forwarding call throws NullReferenceException; if it is
    /// not a Service, the cast throws InvalidCastException.
    /// </summary>
    public System.String getC()
    {
        return ((Service)_tp).getC();
    }

    public System.Int32[] getW()
    {
        return ((Service)_tp).getW();
    }

    public System.Int32[] getQ()
    {
        return ((Service)_tp).getQ();
    }

    public int getMAP()
    {
        return ((Service)_tp).getMAP();
    }

    public System.String getT_r()
    {
        return ((Service)_tp).getT_r();
    }

    public void setEraseTokenList(System.Boolean eraseTokenList)
    {
        ((Service)_tp).setEraseTokenList(eraseTokenList);
    }

    public int getCount()
    {
        return ((Service)_tp).getCount();
    }

    public void PutOnCard_token(System.String token_a, System.String sig_PA, System.String r)
    {
        ((Service)_tp).PutOnCard_token(token_a,sig_PA,r);
    }

    public void PutOnCard_param(System.String c, System.Int32[] w, System.Int32[] q, System.Int32 mAP)
    {
        ((Service)_tp).PutOnCard_param(c,w,q,mAP);
    }

    public System.String GetFromCard_token()
    {
        return ((Service)_tp).GetFromCard_token();
    }

    /// <summary>
    /// The randE array is passed as is, and the array returned by the target is handed back
    /// directly.
    /// </summary>
    public System.Int32[] GetFromCard_eResponse(System.Int32[] randE)
    {
        return ((Service)_tp).GetFromCard_eResponse(randE);
    }

}


}
