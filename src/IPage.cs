using Castle.ActiveRecord;

namespace SiteCore
{
    /// <summary>
    /// 保存时回调函数，一般是返回Result
    /// </summary>
    public interface ISuccessCallback
    {
        void SuccessRun();
    }
    /// <summary>
    /// 公用的一些页面功能
    /// </summary>
    public interface IWebPage
    {
        /// <summary>
        /// 页面数据初始化，如用于弹出修改页面时参数获取，实体对象构造等
        /// </summary>
        void PageInitData();
        /// <summary>
        /// 页面控件数据初始化
        /// </summary>
        void PageInitControl();
        /// <summary>
        /// 准备新加时页面的初始化
        /// </summary>
        void PageNew();
        /// <summary>
        /// 如有特殊的保存校验需要
        /// </summary>
        /// <returns></returns>
        bool CheckPage();
        object PageSave(object obj, bool isUpdate);
        /// <summary>
        /// 如有特殊的删除校验需要
        /// </summary>
        /// <returns></returns>
        bool PageDelete();
        void SetView(object obj);
        /// <summary>
        /// 设置编辑时的界面数据。
        /// 特殊情况下可以只设置obj.id,在save时意识判断判断
        /// </summary>
        /// <param name="obj"></param>
        void GetView(object obj);
        object Get(object id);
        object NewEntity();
    }
    /// <summary>
    /// 树型节点
    /// </summary>
    public interface ITreePage
    {
        /// <summary>
        /// 返回树的数据集
        /// </summary>
        object GetTreeData();
    }
}
