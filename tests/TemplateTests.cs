/*
 * Checks FPManager's template methods without a reader. A print is the UTF-8 bytes of a phrase,
 * and two prints match only when their bytes are equal. WithAlice gives a manager for two users,
 * with alice stored at positions 2 and 7.
 */
using System.IO;
using System.Text;
using UAREUManager;
using Xunit;

public class TemplateTests
{
  static MemoryStream Print(string name)
  {
    return new MemoryStream(Encoding.UTF8.GetBytes(name));
  }

  static FPManager WithAlice()
  {
    FPManager manager = new FPManager(2, 10, 1);
    Assert.Equal(0, manager.AddUserTemplate("alice", Print("alice right index"), 2));
    Assert.Equal(0, manager.AddUserTemplate("alice", Print("alice left index"), 7));
    return manager;
  }

  [Fact]
  public void AddUserTemplate_AddsUsersAndFingers_AndRefusesWhatItMayNotHold()
  {
    FPManager manager = WithAlice();
    Assert.Equal(-9008, manager.AddUserTemplate("alice", Print("alice other"), 2));
    Assert.Equal(-9009, manager.AddUserTemplate("bob", Print("alice left index"), 1));
    // Duplicate bytes are refused even for another finger of the same user.
    Assert.Equal(-9009, manager.AddUserTemplate("alice", Print("alice left index"), 1));
    // An empty stream and position 11, which is beyond LeftLittle = 10, are both refused with the
    // same code.
    Assert.Equal(-9005, manager.AddUserTemplate("bob", new MemoryStream(), 1));
    Assert.Equal(-9005, manager.AddUserTemplate("bob", Print("bob"), 11));
    Assert.Equal(-1, manager.UserPrintCount("bob"));

    Assert.Equal(0, manager.AddUserTemplate("bob", Print("bob"), 1));
    // Two users fill the capacity given to the constructor, so carol's add fails with the
    // collection's message that it is full.
    Assert.Equal(-9005, manager.AddUserTemplate("carol", Print("carol"), 1));
    Assert.Contains("full", manager.LastErrorString);
    Assert.Equal(-1, manager.UserPrintCount("carol"));
  }

  [Fact]
  public void SerializeTemplate_GivesBytesThatAddUserTemplateTakesBack()
  {
    byte[] bytes = WithAlice().SerializeTemplate("alice", 7);
    FPManager other = new FPManager(2, 10, 1);
    Assert.Equal(0, other.AddUserTemplate("alice", new MemoryStream(bytes), 7));
    // Refused because the serialized bytes equal alice's original print.
    Assert.Equal(-9009, other.AddUserTemplate("bob", Print("alice left index"), 7));

    Assert.Null(other.SerializeTemplate("bob", 7));
    Assert.Null(other.SerializeTemplate("alice", 2));
  }

  [Fact]
  public void FingerPositionsForUser_ListsPositionsInOrder()
  {
    FPManager manager = WithAlice();
    // Positions come out ascending, joined by one space.
    Assert.Equal("2 7", manager.FingerPositionsForUser("alice"));
    Assert.Null(manager.FingerPositionsForUser("bob"));
    Assert.Equal(-9003, manager.LastError);
  }

  [Fact]
  public void UserPrintCount_CountsTheUsersPrints()
  {
    FPManager manager = WithAlice();
    Assert.Equal(2, manager.UserPrintCount("alice"));
    Assert.Equal(-1, manager.UserPrintCount("bob"));
  }

  [Fact]
  public void DeleteUser_RemovesTheUser()
  {
    FPManager manager = WithAlice();
    Assert.Equal(1, manager.DeleteUser("alice"));
    Assert.Equal(0, manager.LastError);
    Assert.Equal(-1, manager.UserPrintCount("alice"));
    Assert.Equal(-1, manager.DeleteUser("alice"));
    Assert.Equal(-9003, manager.LastError);
  }

  [Fact]
  public void DeleteAllUsers_ClearsThenHasNothingToClear()
  {
    FPManager manager = WithAlice();
    Assert.Equal(1, manager.DeleteAllUsers());
    Assert.Equal(-1, manager.UserPrintCount("alice"));
    // There is nothing left to clear, so the result is 0. Alice's old print is accepted again
    // because no stored user holds it.
    Assert.Equal(0, manager.DeleteAllUsers());
    Assert.Equal(0, manager.AddUserTemplate("alice", Print("alice left index"), 7));
  }
}
