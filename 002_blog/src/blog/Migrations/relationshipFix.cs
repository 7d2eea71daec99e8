/*
 * Rebuilds both primary keys so the Guid key columns of BlogComments and BlogPosts get identity:
 * true; Down removes that setting again.
 */
namespace Blog.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class relationshipFix : DbMigration
    {
        public override void Up()
        {
            // Dropped first because it depends on the BlogPosts primary key.
            DropForeignKey("dbo.BlogComments", "BlogPost_BlogPostId", "dbo.BlogPosts");
            DropPrimaryKey("dbo.BlogComments");
            DropPrimaryKey("dbo.BlogPosts");
            // For a Guid column, identity: true has the database generate the key value on insert.
            AlterColumn("dbo.BlogComments", "BlogCommentId", c => c.Guid(nullable: false, identity: true));
            AlterColumn("dbo.BlogPosts", "BlogPostId", c => c.Guid(nullable: false, identity: true));
            AddPrimaryKey("dbo.BlogComments", "BlogCommentId");
            AddPrimaryKey("dbo.BlogPosts", "BlogPostId");
            // Recreated only after both keys exist again, still on the nullable
            // BlogPost_BlogPostId column.
            AddForeignKey("dbo.BlogComments", "BlogPost_BlogPostId", "dbo.BlogPosts", "BlogPostId");
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.BlogComments", "BlogPost_BlogPostId", "dbo.BlogPosts");
            // Reverses Up: drops the keys in the opposite order and alters both columns back
            // without identity.
            DropPrimaryKey("dbo.BlogPosts");
            DropPrimaryKey("dbo.BlogComments");
            AlterColumn("dbo.BlogPosts", "BlogPostId", c => c.Guid(nullable: false));
            AlterColumn("dbo.BlogComments", "BlogCommentId", c => c.Guid(nullable: false));
            AddPrimaryKey("dbo.BlogPosts", "BlogPostId");
            AddPrimaryKey("dbo.BlogComments", "BlogCommentId");
            AddForeignKey("dbo.BlogComments", "BlogPost_BlogPostId", "dbo.BlogPosts", "BlogPostId");
        }
    }
}
