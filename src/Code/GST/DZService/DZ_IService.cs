using System.ServiceModel;
// 참고: "리팩터링" 메뉴에서 "이름 바꾸기" 명령을 사용하여 코드와 config 파일에서 인터페이스 이름 "ILaborService"을(를) 변경할 수 있습니다.
namespace Service
{
    /// <summary>
    /// WCF exposes only members marked OperationContract, and all four operations return their
    /// results as strings.
    /// </summary>
    [ServiceContract]
    public interface ILaborService
    {
        [OperationContract]
        string GetUser(object[] values);

        [OperationContract]
        string WorkLeave(byte[] img, object[] values);

        [OperationContract]
        string SelectData(string sp, string tablename, string param);

        [OperationContract]
        string GetLaborState(object[] values);
    }
}
