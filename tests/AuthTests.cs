using Summon3D.API;
using Xunit;

namespace Summon3D.Tests
{
    public class AuthTests : Play
    {
        [Fact]
        public void RegisterThenLogin()
        {
            StartGame();
            Do("click LoginPanel/switchToRegisterButton",
               "type RegisterPanel/usernameInput carol", "type RegisterPanel/passwordInput secret12",
               "type RegisterPanel/confirmPasswordInput secret12", "type RegisterPanel/emailInput carol@example.com",
               "click RegisterPanel/registerButton");
            Until(() => Text("RegisterPanel/messageText") == "注册成功", "registration");
            Do("type LoginPanel/usernameInput carol", "type LoginPanel/passwordInput secret12", "click LoginPanel/loginButton");
            Until(() => AuthAPI.Instance.IsLoggedIn && WebSocketManager.Instance.IsConnected, "login");
        }
    }
}
