namespace TordeTro.Posts
{
    // Saved as an integer by the post profile serializer (1 Parentheses, 2 Remove, else Semicolon): keep the member order.

    public enum PostCommentStyle { Semicolon, Parentheses, Remove }
}
